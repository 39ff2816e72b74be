using System.Runtime.InteropServices;
using Bridge.Host.Storage;
using Bridge.Kit.Storage;

namespace Bridge.Host.Input;

/// <summary>
/// The game controller, read sixty times a second through XInput (xinput1_4.dll, all four slots merged). Its
/// undocumented XInputGetStateEx (ordinal 100) is used because it is the one reading that carries the guide button,
/// which Windows.Gaming.Input's Gamepad leaves out; it also reads while another app is in front, which the guide
/// needs. Each button's press and release goes to the button callback while a Bridge window is in front and the pad
/// is Bridge's (no game holding a presence, the controller add-on not showing, the "controller" setting not off);
/// the guide goes to the home search while Bridge is in front, else to the dock.
/// </summary>
internal class Pad
{
    [StructLayout(LayoutKind.Sequential)]
    struct XInputState
    {
        public uint Packet;
        public ushort Buttons;
        public byte LeftTrigger, RightTrigger;
        public short LeftX, LeftY, RightX, RightY;
        public uint Reserved;                  // XInputGetStateEx writes four bytes more than XINPUT_STATE
    }

    [StructLayout(LayoutKind.Sequential)]
    struct Point { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    struct MouseInput { public int Dx, Dy; public uint Data, Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Sequential)]
    struct KeyInput { public ushort Vk, Scan; public uint Flags, Time; public nint Extra; }

    [StructLayout(LayoutKind.Explicit)]
    struct InputUnion { [FieldOffset(0)] public MouseInput Mouse; [FieldOffset(0)] public KeyInput Key; }

    [StructLayout(LayoutKind.Sequential)]
    struct Input { public uint Type; public InputUnion U; }

    [DllImport("xinput1_4.dll", EntryPoint = "#100")]
    static extern int XInputGetStateEx(int user, out XInputState state);
    [DllImport("user32.dll", SetLastError = true)]
    static extern uint SendInput(uint count, Input[] inputs, int size);
    [DllImport("user32.dll")]
    static extern bool SetCursorPos(int x, int y);
    [DllImport("user32.dll")]
    static extern bool GetCursorPos(out Point p);
    [DllImport("user32.dll")]
    static extern bool ClientToScreen(nint hwnd, ref Point p);
    [DllImport("user32.dll")]
    static extern nint GetForegroundWindow();
    [DllImport("user32.dll")]
    static extern uint GetWindowThreadProcessId(nint hwnd, out uint pid);

    const ushort Guide = 0x0400, View = 0x0020, Menu = 0x0010;
    const uint LeftTrigger = 0x10000, RightTrigger = 0x20000;
    const int StickDead = 7849, TriggerDown = 30;    // XInput's own dead zone and trigger threshold
    const float CursorSpeed = 24;                    // pixels a tick at full tilt

    /// <summary>Each button's bit in the merged reading (XInput's, the triggers above them) and its name to pages.</summary>
    internal static readonly (uint Bit, string Name)[] Buttons =
    [
        (0x0001, "up"), (0x0002, "down"), (0x0004, "left"), (0x0008, "right"),
        (Menu, "menu"), (View, "view"), (0x0040, "ls"), (0x0080, "rs"), (0x0100, "lb"), (0x0200, "rb"),
        (0x1000, "a"), (0x2000, "b"), (0x4000, "x"), (0x8000, "y"), (LeftTrigger, "lt"), (RightTrigger, "rt"),
    ];

    readonly Action<string, bool> _button;
    readonly Action _dock, _search;
    readonly Timer _timer;
    readonly object _gate = new();
    readonly long[] _retry = new long[4];             // when an empty slot is asked again: asking one costs time
    readonly long _born = Environment.TickCount64;
    uint _shown;                                      // the buttons the callback was last told are down
    bool _guide, _stickOut, _reset;
    float _restX, _restY;

    public Pad(Action<string, bool> button, Action dock, Action search)
    {
        _button = button;
        _dock = dock;
        _search = search;
        _timer = new Timer(_ => Tick(), null, 100, 16);
    }

    /// <summary>Put the theme back to the default: View and Menu held together as Bridge starts, as Shift held does.</summary>
    public Action? ThemeReset { get; init; }
    /// <summary>The left stick pushed out of its rest while the pad is Bridge's.</summary>
    public Action? StickMoved { get; set; }
    public Func<Settings>? Settings { get; set; }
    /// <summary>Whether a game has the pad; given the window in front.</summary>
    public Func<object?, bool>? IsGame { get; set; }
    /// <summary>Whether the controller add-on shows, and so has the pad.</summary>
    public Func<bool>? AddOn { get; set; }
    /// <summary>The left stick moves the pointer (a page asked for it).</summary>
    public bool Cursor { get; set; }

    /// <summary>The buttons that went down and up between two readings, in the table's order.</summary>
    internal static IEnumerable<(string Name, bool Down)> Changes(uint before, uint now)
    {
        foreach (var (bit, name) in Buttons)
            if (((before ^ now) & bit) != 0) yield return (name, (now & bit) != 0);
    }

    void Tick()
    {
        if (!Monitor.TryEnter(_gate)) return;          // a slow tick is not overtaken by the next
        try
        {
            var now = Environment.TickCount64;
            uint mask = 0;
            var guide = false;
            (short X, short Y) stick = (0, 0);
            for (var slot = 0; slot < 4; slot++)
            {
                if (_retry[slot] > now) continue;
                if (XInputGetStateEx(slot, out var st) != 0) { _retry[slot] = now + 1000; continue; }
                mask |= st.Buttons & ~(uint)Guide;
                if (st.LeftTrigger > TriggerDown) mask |= LeftTrigger;
                if (st.RightTrigger > TriggerDown) mask |= RightTrigger;
                guide |= (st.Buttons & Guide) != 0;
                if (Math.Abs(st.LeftX) + Math.Abs(st.LeftY) > Math.Abs(stick.X) + Math.Abs(stick.Y)) stick = (st.LeftX, st.LeftY);
            }
            Read(mask, guide, stick.X, stick.Y, now);
        }
        catch (Exception ex) when (ex is DllNotFoundException or EntryPointNotFoundException)
        {
            Log.Warn("pad: XInput isn't there: " + ex.Message);
            _timer.Dispose();
        }
        finally { Monitor.Exit(_gate); }
    }

    void Read(uint mask, bool guide, short x, short y, long now)
    {
        if (!_reset && now - _born < 10_000 && (mask & (View | Menu)) == (View | Menu)) { _reset = true; ThemeReset?.Invoke(); }
        if (Settings?.Invoke().Flag("controller", true) == false) { mask = 0; guide = false; x = y = 0; }

        var front = GetForegroundWindow();
        var ours = GetWindowThreadProcessId(front, out var pid) != 0 && pid == Environment.ProcessId;
        var mine = ours && IsGame?.Invoke(front) != true && AddOn?.Invoke() != true;

        if (guide && !_guide) { if (ours) _search(); else _dock(); }
        _guide = guide;

        // While the pad isn't Bridge's, every button reads as up: the page hears the releases, and the presses again later.
        var shown = mine ? mask : 0;
        foreach (var (name, down) in Changes(_shown, shown)) _button(name, down);
        _shown = shown;

        var tilt = MathF.Sqrt((float)x * x + (float)y * y);
        var outNow = mine && tilt > StickDead;
        if (outNow && !_stickOut) StickMoved?.Invoke();
        _stickOut = outNow;
        if (outNow && Cursor) MoveCursor(x / tilt, -y / tilt, (tilt - StickDead) / (32767 - StickDead));
    }

    // The pointer moves faster the further the stick leans; the fractions carry over to the next tick.
    void MoveCursor(float dirX, float dirY, float lean)
    {
        var speed = CursorSpeed * Math.Clamp(lean, 0, 1) * Math.Clamp(lean, 0, 1);
        _restX += dirX * speed;
        _restY += dirY * speed;
        int dx = (int)_restX, dy = (int)_restY;
        if (dx == 0 && dy == 0 || !GetCursorPos(out var p)) return;
        _restX -= dx;
        _restY -= dy;
        SetCursorPos(p.X + dx, p.Y + dy);
    }

    /// <summary>The pointer to a point of the window, in its pixels.</summary>
    public static void PointAt(nint hwnd, double x, double y)
    {
        var p = new Point { X = (int)Math.Round(x), Y = (int)Math.Round(y) };
        if (ClientToScreen(hwnd, ref p)) SetCursorPos(p.X, p.Y);
    }

    /// <summary>One click where the pointer is, left or right.</summary>
    public static void Click(bool right)
    {
        uint down = right ? 0x0008u : 0x0002u, up = right ? 0x0010u : 0x0004u;   // MOUSEEVENTF_(RIGHT|LEFT)(DOWN|UP)
        Send([Mouse(down), Mouse(up)]);
    }

    static readonly Dictionary<string, ushort> Keys = new()
    {
        ["Enter"] = 0x0D, ["Backspace"] = 0x08, ["Tab"] = 0x09, ["Escape"] = 0x1B, ["Delete"] = 0x2E,
        ["Home"] = 0x24, ["End"] = 0x23, ["ArrowLeft"] = 0x25, ["ArrowUp"] = 0x26, ["ArrowRight"] = 0x27, ["ArrowDown"] = 0x28,
    };

    /// <summary>Types text (each character as itself, a line break as Enter), then one named key, as a page's key names them.</summary>
    public static void Type(string? text, string? key)
    {
        var inputs = new List<Input>();
        foreach (var c in text ?? "")
        {
            if (c == '\r') continue;
            if (c == '\n') { inputs.Add(Key(0x0D, 0)); inputs.Add(Key(0x0D, 0x2)); continue; }
            inputs.Add(Key(0, 0x4, c));                 // KEYEVENTF_UNICODE
            inputs.Add(Key(0, 0x4 | 0x2, c));           // … | KEYEVENTF_KEYUP
        }
        if (key is not null && Keys.TryGetValue(key, out var vk))
        {
            var extended = vk is >= 0x21 and <= 0x2E ? 0x1u : 0;   // the arrows, Home, End and Delete are extended keys
            inputs.Add(Key(vk, extended));
            inputs.Add(Key(vk, extended | 0x2));
        }
        if (inputs.Count > 0) Send([.. inputs]);
    }

    static Input Mouse(uint flags) => new() { Type = 0, U = new InputUnion { Mouse = new MouseInput { Flags = flags } } };

    static Input Key(ushort vk, uint flags, char c = '\0') =>
        new() { Type = 1, U = new InputUnion { Key = new KeyInput { Vk = vk, Scan = c, Flags = flags } } };

    static void Send(Input[] inputs)
    {
        if (SendInput((uint)inputs.Length, inputs, Marshal.SizeOf<Input>()) != inputs.Length)
            Log.Warn("pad: Windows didn't take the input: " + Marshal.GetLastPInvokeError());
    }
}
