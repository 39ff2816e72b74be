/*
 * Picks one session from those WebPages reports, turns it into a MediaState, and calls the changed
 * callback only when title, playing flag, art or artist differ from the last snapshot. WebChanged
 * queues Refresh on the UI thread. New art URLs start a background download and crop (MakeSquare)
 * whose result lands in _squares and queues another refresh. Refresh and the crop task share
 * _squares, so both touch it under a lock. Control sends actions to the page of the last reported
 * session through WebAct.
 */
using System.Collections.Generic;
using System.Net.Http;
using System.Runtime.InteropServices;
using Windows.Graphics.Imaging;
using Windows.System;
using Bridge.Host.Contracts;
using Bridge.Host.Web;

namespace Bridge.Host.SystemInfo;

/// A now-playing snapshot drawn from the web apps' media sessions.
internal sealed class Media
{
    private const string MusicPage = "webapp-music";
    /// <summary>
    /// One client serves every art download; a download slower than eight seconds throws and is
    /// logged in MakeSquare, which leaves that URL's entry null.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(8) };
    private readonly Action<MediaState> _changed;
    private readonly DispatcherQueue _ui;
    private MediaState _last = new();

    // Album art from the web is often not square; each distinct source URL gets cropped to a
    // square once and cached for the run.
    private readonly Dictionary<string, string?> _squares = new();

    public Media(DispatcherQueue ui, Action<MediaState> changed)
    {
        _ui = ui;
        _changed = changed;
    }

    public MediaState Current => _last;

    /// Wired to the web host: a snapshot of every open session and the way to act on one.
    public Func<IReadOnlyList<WebMediaState>>? WebPages { get; set; }
    public Func<string, string, Task>? WebAct { get; set; }

    /// Called when a web player's state changes; refreshes on the UI thread.
    public void WebChanged() => _ui.TryEnqueue(Refresh);

    public Task StartAsync()
    {
        Refresh();
        return Task.CompletedTask;
    }

    private void Refresh()
    {
        var pages = WebPages?.Invoke() ?? Array.Empty<WebMediaState>();
        // Order of choice: a playing music session, then the MusicPage page in any state, then any
        // music session. A playing session on another page beats a paused MusicPage. If no session
        // is music and none has that page id, pick is null and an empty state results.
        var pick = pages.FirstOrDefault(w => w.IsMusic && w.Playing)
            ?? pages.FirstOrDefault(w => w.PageId == MusicPage)
            ?? pages.FirstOrDefault(w => w.IsMusic);
        var art = pick?.Art;
        if (art is not null)
            lock (_squares)
            {
                // A cached null means the crop is still running or failed, so the original URL is
                // shown meanwhile.
                if (_squares.TryGetValue(art, out var cached)) art = cached ?? art;
                else
                {
                    // The null marker is stored before the download starts, so later refreshes
                    // don't download the same URL again.
                    _squares[art] = null;
                    _ = MakeSquare(art);
                }
            }

        var now = pick is { } w
            ? new MediaState { Title = w.Title, Artist = w.Artist, Source = w.Name, Art = art, Playing = w.Playing, CanPrevious = w.CanPrevious, CanNext = w.CanNext, Page = w.PageId }
            : new MediaState();

        // Only these four fields are compared, so a change in Source, CanPrevious, CanNext or Page
        // alone is not reported and _last keeps the old values.
        if (now.Title == _last.Title && now.Playing == _last.Playing && now.Art == _last.Art && now.Artist == _last.Artist) return;
        if (now.Title != _last.Title || now.Playing != _last.Playing)
            Kit.Storage.Log.Info("now playing: " + (now.Title is null ? "nothing" : ((now.Playing ? "playing" : "paused") + " in " + now.Source)));
        _last = now;
        _changed(now);
    }

    private async Task MakeSquare(string url)
    {
        string? done = null;
        try
        {
            done = await Square(await Http.GetByteArrayAsync(url));
        }
        catch (Exception ex) { Kit.Storage.Log.Warn("now playing art: " + ex.Message); }
        lock (_squares)
        {
            // Past 40 entries the whole cache is dropped, pending null markers included.
            if (_squares.Count > 40) _squares.Clear();
            _squares[url] = done;
        }
        // Only a successful crop queues a refresh; on failure the original URL stays in use.
        if (done is not null) WebChanged();
    }

    /// Crops the art to its inner square and shrinks it, returning a JPEG data URL.
    private static async Task<string?> Square(byte[] bytes)
    {
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        // The writer is detached so that disposing it leaves the stream open for the decoder.
        using (var w = new Windows.Storage.Streams.DataWriter(stream))
        {
            w.WriteBytes(bytes);
            await w.StoreAsync();
            await w.FlushAsync();
            w.DetachStream();
        }
        stream.Seek(0);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var natW = decoder.OrientedPixelWidth;
        var natH = decoder.OrientedPixelHeight;
        if (natW == 0 || natH == 0) return null;

        // Pull the image out at 512 pixels or less on its longest side, and find its content by hand.
        var fit = Math.Min(1.0, 512.0 / Math.Max(natW, natH));
        uint scaledW = Math.Max(1, (uint)(natW * fit)), scaledH = Math.Max(1, (uint)(natH * fit));
        var px = (await decoder.GetPixelDataAsync(
            BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore,
            new BitmapTransform { ScaledWidth = scaledW, ScaledHeight = scaledH, InterpolationMode = BitmapInterpolationMode.Fant },
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.DoNotColorManage)).DetachPixelData();
        // Video thumbnails carry a black letterbox; this cuts rows and columns that are mostly
        // black off each side until one stops being so.
        bool Dark(int x, int y)
        {
            // Bgra8 gives four bytes per pixel; a pixel is dark when blue, green and red sum to
            // under 72.
            var at = (y * (int)scaledW + x) * 4;
            return px[at] + px[at + 1] + px[at + 2] < 72;
        }
        bool Empty(int y)
        {
            var dark = 0;
            for (var x = 0; x < scaledW; x++) if (Dark(x, y)) dark++;
            // A row or column counts as empty when more than 97% of its pixels are dark.
            return dark > scaledW * 0.97;
        }
        bool EmptyCol(int x)
        {
            var dark = 0;
            for (var y = 0; y < scaledH; y++) if (Dark(x, y)) dark++;
            return dark > scaledH * 0.97;
        }
        int left = 0, right = (int)scaledW - 1, top = 0, bottom = (int)scaledH - 1;
        while (top < bottom && Empty(top)) top++;
        while (bottom > top && Empty(bottom)) bottom--;
        while (left < right && EmptyCol(left)) left++;
        while (right > left && EmptyCol(right)) right--;
        var cw = right - left + 1;
        var ch = bottom - top + 1;
        // If trimming leaves under 16 pixels on a side, as with a nearly all-black frame, the
        // whole image is used instead.
        if (cw < 16 || ch < 16) { left = 0; top = 0; cw = (int)scaledW; ch = (int)scaledH; }

        // Crop the inner square and shrink it.
        int size = Math.Min(cw, ch), x0 = left + (cw - size) / 2, y0 = top + (ch - size) / 2;
        var sq = new byte[size * size * 4];
        for (var y = 0; y < size; y++)
            Buffer.BlockCopy(px, ((y0 + y) * (int)scaledW + x0) * 4, sq, y * size * 4, size * 4);

        using var outStream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        var enc = await BitmapEncoder.CreateAsync(BitmapEncoder.JpegEncoderId, outStream);
        enc.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Ignore, (uint)size, (uint)size, 96, 96, sq);
        // Squares larger than 256 pixels are shrunk to 256 as they are encoded; smaller ones keep
        // their size.
        if (size > 256) { enc.BitmapTransform.ScaledWidth = 256; enc.BitmapTransform.ScaledHeight = 256; enc.BitmapTransform.InterpolationMode = BitmapInterpolationMode.Fant; }
        await enc.FlushAsync();
        var data = new byte[outStream.Size];
        outStream.Seek(0);
        using (var r = new Windows.Storage.Streams.DataReader(outStream))
        {
            await r.LoadAsync((uint)outStream.Size);
            r.ReadBytes(data);
        }
        return "data:image/jpeg;base64," + Convert.ToBase64String(data);
    }

    public async Task Control(string action)
    {
        // Nothing is sent for "show", when no WebAct is wired, or when no session page is known.
        if (action == "show" || WebAct is null) return;
        if (_last.Page is null) return;
        try { await WebAct(_last.Page, action); }
        catch (Exception ex) { Kit.Storage.Log.Warn("now playing " + action + ": " + ex.Message); }
    }
}
