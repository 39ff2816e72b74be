using System.Text.Json.Nodes;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Theming;

/// <summary>The accents Bridge shows now, in the shared folder's accents.json, where add-ons read them.</summary>
public static class ThemeFile
{
    /// <summary>What was written last, so accents that haven't changed aren't written again.</summary>
    private static string? _last;

    public static void Write(string accent, string accent2)
    {
        var json = new JsonObject { ["accent"] = accent, ["accent2"] = accent2 }.ToJsonString();
        if (json == _last) return;
        try
        {
            ThemeStore.Write(Path.Combine(ThemeStore.Folder, "accents.json"), json);
            _last = json;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Warn("themes: the accents couldn't be shared: " + ex.Message);
        }
    }
}
