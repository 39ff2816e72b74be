using System.Drawing;
using System.Numerics;
using System.Runtime.InteropServices;
using Microsoft.Web.WebView2.Core;
using Bridge.Kit;
using Bridge.Kit.Input;
using Bridge.Kit.Ipc;

namespace Bridge.Host.Input;

/// <summary>
/// One window's mouse and wheel, sent to the view under the pointer: a surface, then an add-on's view, then the shell
/// where its glass panels are, then a browser page, else the shell. A press holds the pointer for its view until
/// every button is up, and gives that view the keyboard; the keyboard follows focus (MoveFocus).
/// Each lookup gives a view and its top-left in window pixels.
/// </summary>
internal class InputRouter
{
    const uint WM_SETCURSOR = 0x0020, WM_MOUSEMOVE = 0x0200, WM_MOUSEWHEEL = 0x020A, WM_XBUTTONDBLCLK = 0x020D,
        WM_MOUSEHWHEEL = 0x020E, WM_CAPTURECHANGED = 0x0215, WM_MOUSELEAVE = 0x02A3;
    const int HTCLIENT = 1, MK_BUTTONS = 0x0001 | 0x0002 | 0x0010 | 0x0020 | 0x0040;

    readonly HostWindow _window;
    readonly CoreWebView2CompositionController _shell;
    readonly Func<Vector2, (CoreWebView2CompositionController, Vector2)?> _surfaceAt;
    readonly HashSet<CoreWebView2CompositionController> _watched = [];
    IReadOnlyList<GlassPanel> _shellAreas = [];
    CoreWebView2CompositionController? _hover;
    (CoreWebView2CompositionController View, Vector2 At)? _held;
    CoreWebView2Controller _focused;
    bool _tracking;

    public InputRouter(HostWindow window, CoreWebView2CompositionController shell, Func<Vector2, (CoreWebView2CompositionController, Vector2)?> surfaceAt)
    {
        _window = window;
        _shell = shell;
        _surfaceAt = surfaceAt;
        _focused = shell;
        window.Message += OnMessage;
        shell.AcceleratorKeyPressed += KeyPressed;
    }

    /// <summary>The browser page (or add-on page) under a point.</summary>
    public Func<Vector2, (CoreWebView2CompositionController, Vector2)?>? PageAt { get; set; }
    /// <summary>The add-on's view under a point, which stands above the shell.</summary>
    public Func<Vector2, (CoreWebView2CompositionController, Vector2)?>? EmbeddedAt { get; set; }

    /// <summary>The pointer moved onto another view.</summary>
    public event Action<CoreWebView2Controller>? HoverChanged;
    /// <summary>A button went down on a view.</summary>
    public event Action<CoreWebView2Controller>? Pressed;

    /// <summary>Follows a view's cursor and focus.</summary>
    public void Watch(CoreWebView2CompositionController view)
    {
        if (!_watched.Add(view)) return;
        view.CursorChanged += (_, _) => { if (_hover == view) SetCursor(view.Cursor); };
        view.GotFocus += (_, _) => _focused = view;
        view.AcceleratorKeyPressed += KeyPressed;
    }

    // A key with Ctrl, Alt or a function key (what WebView2 tells its host of) counts as a press.
    static void KeyPressed(object? sender, CoreWebView2AcceleratorKeyPressedEventArgs e)
    {
        if (e.KeyEventKind is CoreWebView2KeyEventKind.KeyDown or CoreWebView2KeyEventKind.SystemKeyDown) Gesture.Pressed();
    }

    /// <summary>A view that is going away: the pointer and the keyboard let go of it.</summary>
    public void Forget(CoreWebView2Controller view)
    {
        if (view is CoreWebView2CompositionController c) _watched.Remove(c);
        if (_hover == view) _hover = null;
        if (_held?.View == view) { _held = null; ReleaseCapture(); }
        if (_focused != view) return;
        _focused = _shell;
        if (GetForegroundWindow() == _window.Handle) Refocus();
    }

    /// <summary>Gives a view the keyboard.</summary>
    public void Focus(CoreWebView2Controller view)
    {
        _focused = view;
        try { view.MoveFocus(CoreWebView2MoveFocusReason.Programmatic); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { _focused = _shell; }
    }

    /// <summary>The window came forward: the keyboard goes back to the view that had it.</summary>
    public void Refocus() => Focus(_focused);

    /// <summary>The shell's glass panels, where the shell takes the pointer over any page.</summary>
    public void SetShellAreas(GlassLayout layout) => _shellAreas = layout.Panels.ToList();

    bool OnMessage(uint msg, nint wParam, nint lParam)
    {
        if (msg == WM_SETCURSOR)
        {
            if ((lParam & 0xFFFF) != HTCLIENT || _hover is null) return false;
            SetCursor(_hover.Cursor);
            return true;
        }
        if (msg == WM_MOUSELEAVE)
        {
            _tracking = false;
            if (_held is null) Hover(null);
            return true;
        }
        if (msg == WM_CAPTURECHANGED) { _held = null; return false; }
        if (msg is < WM_MOUSEMOVE or > WM_MOUSEHWHEEL) return false;

        var p = new Point((short)(lParam & 0xFFFF), (short)((lParam >> 16) & 0xFFFF));
        if (msg is WM_MOUSEWHEEL or WM_MOUSEHWHEEL) ScreenToClient(_window.Handle, ref p);   // the wheel comes in screen pixels
        var (view, at) = _held ?? At(new Vector2(p.X, p.Y));
        Hover(view);
        if (!_tracking)
        {
            var track = new TrackEvent { Size = Marshal.SizeOf<TrackEvent>(), Flags = 0x2 /* TME_LEAVE */, Window = _window.Handle };
            _tracking = TrackMouseEvent(ref track);
        }

        var up = msg is 0x0202 or 0x0205 or 0x0208 or 0x020C;
        var down = !up && msg is not (WM_MOUSEMOVE or WM_MOUSEWHEEL or WM_MOUSEHWHEEL);   // a button down or a double click
        if (down && _held is null)
        {
            _held = (view, at);
            SetCapture(_window.Handle);
            if (_focused != view) Focus(view);
            Gesture.Pressed();
            Pressed?.Invoke(view);
        }
        var data = msg switch
        {
            WM_MOUSEWHEEL or WM_MOUSEHWHEEL => unchecked((uint)(short)((wParam >> 16) & 0xFFFF)),
            >= 0x020B and <= WM_XBUTTONDBLCLK => (uint)((wParam >> 16) & 0xFFFF),
            _ => 0u,
        };
        Send(view, (CoreWebView2MouseEventKind)msg, (CoreWebView2MouseEventVirtualKeys)(wParam & 0xFFFF), data, new Point(p.X - (int)at.X, p.Y - (int)at.Y));
        if (up && _held is not null && (wParam & MK_BUTTONS) == 0)
        {
            _held = null;
            ReleaseCapture();
        }
        return true;
    }

    (CoreWebView2CompositionController, Vector2) At(Vector2 p)
    {
        if (_surfaceAt(p) is { } surface) return surface;
        if (EmbeddedAt?.Invoke(p) is { } addOn) return addOn;
        var s = _window.Scale;
        if (_shellAreas.Any(a => p.X >= a.X * s && p.Y >= a.Y * s && p.X < (a.X + a.W) * s && p.Y < (a.Y + a.H) * s)) return (_shell, Vector2.Zero);
        return PageAt?.Invoke(p) ?? (_shell, Vector2.Zero);
    }

    // The pointer onto another view (or off the window): the one it left hears it leave.
    void Hover(CoreWebView2CompositionController? view)
    {
        if (view == _hover) return;
        if (_hover is { } left) Send(left, CoreWebView2MouseEventKind.Leave, CoreWebView2MouseEventVirtualKeys.None, 0, default);
        _hover = view;
        if (view is null) return;
        Watch(view);
        SetCursor(view.Cursor);
        HoverChanged?.Invoke(view);
    }

    void Send(CoreWebView2CompositionController view, CoreWebView2MouseEventKind kind, CoreWebView2MouseEventVirtualKeys keys, uint data, Point at)
    {
        try { view.SendMouseInput(kind, keys, data, at); }
        catch (Exception ex) when (ex is InvalidOperationException or COMException) { Forget(view); }   // closed under the pointer
    }

    [StructLayout(LayoutKind.Sequential)]
    struct TrackEvent
    {
        public int Size;
        public uint Flags;
        public nint Window;
        public uint HoverTime;
    }

    [DllImport("user32.dll")] static extern bool TrackMouseEvent(ref TrackEvent track);
    [DllImport("user32.dll")] static extern bool ScreenToClient(nint window, ref Point point);
    [DllImport("user32.dll")] static extern nint SetCapture(nint window);
    [DllImport("user32.dll")] static extern bool ReleaseCapture();
    [DllImport("user32.dll")] static extern nint SetCursor(nint cursor);
    [DllImport("user32.dll")] static extern nint GetForegroundWindow();
}
