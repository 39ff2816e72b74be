namespace Bridge.Kit.Theming;

/// <summary>Colours as themes write them: "#rrggbb".</summary>
public static class ThemeColours
{
    public static bool IsHex(string? value) => value is { Length: 7 } && value[0] == '#' && value.Skip(1).All(char.IsAsciiHexDigit);

    internal static string Hex(double r, double g, double b) =>
        $"#{Byte(r):x2}{Byte(g):x2}{Byte(b):x2}";

    /// <summary>Hue in degrees, saturation and lightness from 0..1 red, green and blue.</summary>
    internal static (double H, double S, double L) Hsl(double r, double g, double b)
    {
        double max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b)), c = max - min, l = (max + min) / 2;
        if (c == 0) return (0, 0, l);
        var h = max == r ? (g - b) / c % 6 : max == g ? (b - r) / c + 2 : (r - g) / c + 4;
        return ((h * 60 + 360) % 360, c / (1 - Math.Abs(2 * l - 1)), l);
    }

    internal static string FromHsl(double h, double s, double l)
    {
        double c = (1 - Math.Abs(2 * l - 1)) * s, x = c * (1 - Math.Abs(h / 60 % 2 - 1)), m = l - c / 2;
        var (r, g, b) = ((int)(h / 60) % 6) switch
        {
            0 => (c, x, 0.0), 1 => (x, c, 0.0), 2 => (0.0, c, x), 3 => (0.0, x, c), 4 => (x, 0.0, c), _ => (c, 0.0, x),
        };
        return Hex(r + m, g + m, b + m);
    }

    /// <summary>The same colour with its hue turned by 40 degrees: a second accent that goes with the first.</summary>
    internal static string Turn(string hex)
    {
        var (h, s, l) = Hsl(Channel(hex, 1), Channel(hex, 3), Channel(hex, 5));
        return FromHsl((h + 40) % 360, s, l);
    }

    private static double Channel(string hex, int at) => Convert.ToInt32(hex.Substring(at, 2), 16) / 255.0;

    private static int Byte(double v) => (int)Math.Round(Math.Clamp(v, 0, 1) * 255);
}
