using System.Numerics;
using Bridge.Kit.Storage;
using Windows.Media.Core;
using Windows.Media.Playback;
using Windows.UI;
using Windows.UI.Composition;

namespace Bridge.Kit.Wallpaper;

/// <summary>
/// One window's wallpaper in its composition visual: a picture, a video or a live wallpaper sized to cover the
/// window, a page's own picture (the hero) over it, and a black veil over both for the dimming.
/// </summary>
public class WallpaperLayer
{
    const float DriftZoom = 1.08f;       // how much larger a drifting picture is than the window
    static readonly List<WallpaperLayer> Layers = [];

    readonly Compositor _compositor;
    readonly ContainerVisual _visual;
    readonly SpriteVisual _hero, _dim;
    readonly List<SpriteVisual> _images = [];      // the wallpapers up or coming, the newest last
    readonly List<IDisposable> _retired = [];      // the videos going, let go once the new wallpaper is up
    SpriteVisual? _image;
    MediaPlayer? _player;
    MediaPlayerSurface? _playerSurface;
    float _scale = 1;
    int _width, _height, _dimming, _shown, _heroShown;
    (int Width, int Height) _liveFor;              // the window size the live wallpaper was drawn for
    double _speed = 1;
    bool _drift, _paused, _live, _failed;
    TimeSpan _position = TimeSpan.MinValue;

    public WallpaperLayer(Compositor compositor, ContainerVisual visual)
    {
        _compositor = compositor;
        _visual = visual;
        _hero = compositor.CreateSpriteVisual();
        _dim = compositor.CreateSpriteVisual();
        _dim.Brush = compositor.CreateColorBrush(Color.FromArgb(255, 0, 0, 0));
        _dim.Opacity = 0;
        visual.Children.InsertAtTop(_hero);
        visual.Children.InsertAtTop(_dim);
        lock (Layers) Layers.Add(this);
    }

    /// <summary>The window it draws in.</summary>
    public nint Hwnd { get; init; }

    /// <summary>The window's scale: a live wallpaper's pattern is drawn in DIPs.</summary>
    public float Scale { get => _scale; init => _scale = value; }

    /// <summary>What is shown: a file's path or a live wallpaper's key.</summary>
    public string Source { get; private set; } = "";

    /// <summary>The page's own picture shown over the wallpaper, if any.</summary>
    public string? HeroPath { get; private set; }

    internal LumaMap? WallLuma { get; private set; }
    internal LumaMap? HeroLuma { get; private set; }
    internal float Dim => _dimming / 100f;

    /// <summary>The settings' wallpaper when it is a live one or a file that is there, else Bridge's own.</summary>
    public static string Pick(IWallpaperSettings settings) =>
        settings.Wallpaper is { Length: > 0 } chosen && (LiveWallpapers.Is(chosen) || File.Exists(chosen)) ? chosen : LiveWallpapers.Default;

    /// <summary>The layer in the same visual tree as a visual (the window's other content).</summary>
    internal static WallpaperLayer? Under(Visual content)
    {
        var root = Root(content);
        lock (Layers) return Layers.LastOrDefault(l => Root(l._visual) == root);
    }

    static Visual Root(Visual v)
    {
        while (v.Parent is { } parent) v = parent;
        return v;
    }

    /// <summary>
    /// Puts a wallpaper up: a picture or a video covering width × height, or a live wallpaper. The one before stays until
    /// the new one is drawn, then goes at once or, with fade, as the new one fades in. A video plays at the speed given.
    /// </summary>
    public void Show(string path, int width, int height, int dimming, bool fade = false, double speed = 1)
    {
        var shown = ++_shown;
        Source = path;
        (_width, _height, _speed) = (width, height, speed);
        SetDimming(dimming);
        _dim.Size = _hero.Size = new Vector2(width, height);
        lock (_retired)
            if (_player is not null) { _retired.Add(_player); _retired.Add(_playerSurface!); _player = null; _playerSurface = null; }
        var sprite = _compositor.CreateSpriteVisual();
        sprite.Size = new Vector2(width, height);
        _visual.Children.InsertBelow(sprite, _hero);
        _images.Add(sprite);
        _image = sprite;
        WallLuma = null;
        var live = LiveWallpapers.Parse(path);
        _live = live is not null;
        _liveFor = (width, height);
        if (live is not null) _ = ShowLive(sprite, live, shown, fade);
        else if (Wallpapers.IsVideo(path)) ShowVideo(sprite, path, shown, fade);
        else _ = ShowPicture(sprite, path, shown, fade);
    }

    async Task ShowPicture(SpriteVisual sprite, string path, int shown, bool fade)
    {
        try
        {
            var pixels = await WallpaperImage.Decode(path, (int)(_width * DriftZoom), (int)(_height * DriftZoom));
            if (shown != _shown) return;
            sprite.Brush = Brush(WallpaperImage.Surface(_compositor, pixels), CompositionStretch.UniformToFill);
            WallLuma = LumaMap.Of(pixels, Placement.Cover);
            Drawn(sprite, fade);
        }
        catch (Exception ex) { Log.Warn($"wallpaper: {path} couldn't be shown: {ex.Message}"); }
    }

    void ShowVideo(SpriteVisual sprite, string path, int shown, bool fade)
    {
        var player = new MediaPlayer { IsLoopingEnabled = true, IsMuted = true, AutoPlay = false };
        player.CommandManager.IsEnabled = false;             // not a "now playing" for Windows' media keys
        player.MediaOpened += (p, _) => p.PlaybackSession.PlaybackRate = _speed;
        player.MediaFailed += (_, e) => { _failed = true; Log.Warn($"wallpaper: {path} stopped: {e.ErrorMessage}"); };
        player.Source = MediaSource.CreateFromUri(new Uri(path));
        _player = player;
        _playerSurface = player.GetSurface(_compositor);
        _failed = false;
        _position = TimeSpan.MinValue;
        sprite.Brush = Brush(_playerSurface.CompositionSurface, CompositionStretch.UniformToFill);
        if (!_paused) player.Play();
        Drawn(sprite, fade);
        _ = VideoLuma(path, shown);
    }

    // A video's brightness is taken from a frame of it.
    async Task VideoLuma(string path, int shown)
    {
        try
        {
            var frame = await WallpaperImage.Decode(path, 160, 90);
            if (shown == _shown) WallLuma = LumaMap.Of(frame, Placement.Cover);
        }
        catch (Exception ex) { Log.Warn($"wallpaper: no frame of {path}: {ex.Message}"); }
    }

    // A live wallpaper is drawn one period larger than the window and moves by that period, over and over.
    async Task ShowLive(SpriteVisual sprite, LiveWallpaper live, int shown, bool fade)
    {
        try
        {
            var (px, py) = LiveWallpapers.Period(live, _scale);
            int w = _width + px, h = _height + py;
            var scale = _scale;
            var (pixels, luma) = await Task.Run(() =>
            {
                var drawn = LiveWallpapers.Draw(live, w, h, scale);
                return (drawn, LumaMap.Of(drawn, Placement.TopLeft));
            });
            if (shown != _shown) return;
            sprite.Size = new Vector2(w, h);
            sprite.Brush = Brush(WallpaperImage.Surface(_compositor, pixels), CompositionStretch.None);
            WallLuma = luma;
            Drawn(sprite, fade);
            var move = _compositor.CreateVector3KeyFrameAnimation();
            move.InsertKeyFrame(0, Vector3.Zero);
            move.InsertKeyFrame(1, new Vector3(-px, -py, 0), _compositor.CreateLinearEasingFunction());
            move.Duration = TimeSpan.FromSeconds(Math.Max(2, Math.Max(px, py) / (5 * scale)));
            move.IterationBehavior = AnimationIterationBehavior.Forever;
            sprite.StartAnimation("Offset", move);
            if (_paused) sprite.TryGetAnimationController("Offset")?.Pause();
        }
        catch (Exception ex) { Log.Warn($"wallpaper: {live.Key} couldn't be drawn: {ex.Message}"); }
    }

    // The new wallpaper is drawn: the older ones go, at once or once it has faded in.
    void Drawn(SpriteVisual sprite, bool fade)
    {
        if (_drift && !_live) StartDrift(sprite);
        var older = _images.Where(v => v != sprite).ToList();
        _images.RemoveAll(v => v != sprite);
        List<IDisposable> retired;
        lock (_retired) { retired = _retired.ToList(); _retired.Clear(); }
        void Clear()
        {
            foreach (var v in older) { _visual.Children.Remove(v); v.Dispose(); }
            lock (_retired) foreach (var r in retired) r.Dispose();
        }
        if (!fade) { Clear(); return; }
        var appear = _compositor.CreateScalarKeyFrameAnimation();
        appear.InsertKeyFrame(0, 0);
        appear.InsertKeyFrame(1, 1);
        appear.Duration = TimeSpan.FromMilliseconds(700);
        var batch = _compositor.CreateScopedBatch(CompositionBatchTypes.Animation);
        sprite.StartAnimation("Opacity", appear);
        batch.End();
        batch.Completed += (_, _) => Clear();
    }

    CompositionSurfaceBrush Brush(ICompositionSurface surface, CompositionStretch stretch)
    {
        var brush = _compositor.CreateSurfaceBrush(surface);
        brush.Stretch = stretch;
        return brush;
    }

    /// <summary>Draws a live wallpaper again at the window's new scale.</summary>
    public void SetScale(float scale)
    {
        _scale = scale;
        if (_live) Show(Source, _width, _height, _dimming, false, _speed);
    }

    /// <summary>How dark the veil over the wallpaper is, 0 to 100.</summary>
    public void SetDimming(int dimming)
    {
        _dimming = Math.Clamp(dimming, 0, 100);
        _dim.Opacity = _dimming / 100f;
    }

    /// <summary>A video's playback speed (1 is normal).</summary>
    public void SetSpeed(double speed)
    {
        _speed = speed;
        if (_player is not null) _player.PlaybackSession.PlaybackRate = speed;
    }

    /// <summary>A slow pan over a picture or a video, back and forth; a live wallpaper moves by itself.</summary>
    public void Drift(bool on, int width, int height)
    {
        (_drift, _width, _height) = (on, width, height);
        if (_image is null || _live) return;
        if (on) StartDrift(_image);
        else
        {
            _image.StopAnimation("Offset");
            _image.Offset = Vector3.Zero;
            _image.Size = new Vector2(width, height);
        }
    }

    void StartDrift(SpriteVisual sprite)
    {
        float mx = _width * (DriftZoom - 1), my = _height * (DriftZoom - 1);
        sprite.Size = new Vector2(_width + mx, _height + my);
        var pan = _compositor.CreateVector3KeyFrameAnimation();
        pan.InsertKeyFrame(0, Vector3.Zero);
        pan.InsertKeyFrame(1, new Vector3(-mx, -my, 0));
        pan.Duration = TimeSpan.FromSeconds(90);
        pan.Direction = AnimationDirection.Alternate;
        pan.IterationBehavior = AnimationIterationBehavior.Forever;
        sprite.StartAnimation("Offset", pan);
        if (_paused) sprite.TryGetAnimationController("Offset")?.Pause();
    }

    /// <summary>A page's own picture over the wallpaper, covering the window or fitting in it; null takes it away.</summary>
    public void SetHero(string? path, bool cover, int width, int height)
    {
        var shown = ++_heroShown;
        if (path is null || !File.Exists(path))
        {
            HeroPath = null;
            HeroLuma = null;
            _hero.Brush = null;
            return;
        }
        HeroPath = path;
        _ = ShowHero(path, cover, width, height, shown);
    }

    async Task ShowHero(string path, bool cover, int width, int height, int shown)
    {
        try
        {
            var pixels = await WallpaperImage.Decode(path, width, height);
            if (shown != _heroShown) return;
            _hero.Size = new Vector2(width, height);
            _hero.Brush = Brush(WallpaperImage.Surface(_compositor, pixels), cover ? CompositionStretch.UniformToFill : CompositionStretch.Uniform);
            HeroLuma = LumaMap.Of(pixels, cover ? Placement.Cover : Placement.Fit);
        }
        catch (Exception ex) { Log.Warn($"wallpaper: the picture {path} couldn't be shown: {ex.Message}"); }
    }

    /// <summary>Stops the video and the movement while the window is away (minimised), and starts them again.</summary>
    public void Pause(bool paused)
    {
        if (paused == _paused) return;
        _paused = paused;
        if (_player is not null)
        {
            if (paused) _player.Pause();
            else _player.Play();
        }
        var motion = _image?.TryGetAnimationController("Offset");
        if (paused) motion?.Pause();
        else motion?.Resume();
    }

    /// <summary>Sizes the wallpaper to the window; a live wallpaper is drawn again when the window outgrows it.</summary>
    public void Resize(int width, int height)
    {
        if (width == _width && height == _height) return;
        if (_live && (width > _liveFor.Width || height > _liveFor.Height)) { Show(Source, width, height, _dimming, false, _speed); return; }
        (_width, _height) = (width, height);
        _dim.Size = _hero.Size = new Vector2(width, height);
        if (_image is null || _live) return;
        if (_drift) StartDrift(_image);
        else _image.Size = new Vector2(width, height);
    }

    /// <summary>
    /// Whether the video stopped drawing: it failed, or it is meant to play and hasn't moved since the last look
    /// (polled every few seconds).
    /// </summary>
    public bool VideoLost
    {
        get
        {
            lock (_retired)        // not while a video is being let go
            {
                if (_player is not { } player || _paused) return false;
                if (_failed) return true;
                var session = player.PlaybackSession;
                var at = session.Position;
                var stuck = session.PlaybackState == MediaPlaybackState.Playing && at == _position;
                _position = at;
                return stuck;
            }
        }
    }
}
