using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Bridge.Kit.Storage;
using Windows.Foundation;
using Windows.Graphics.DirectX;
using Windows.Graphics.Imaging;
using Windows.Storage;
using Windows.Storage.FileProperties;
using Windows.Storage.Streams;
using Windows.UI.Composition;
using WinRT;

namespace Bridge.Kit.Wallpaper;

/// <summary>
/// The wallpaper's pictures: decoded with Windows' codecs and put on composition surfaces through Bridge's own
/// Direct3D device, which is watched for loss (a GPU reset or a driver update).
/// </summary>
public static class WallpaperImage
{
    static readonly object Gate = new();
    static readonly Guid CompositorInterop = new("25297D5C-3AD4-4C9C-B5CF-E36A38512330");
    static readonly Guid DrawingSurfaceInterop = new("FD04E6E3-FE0C-4C3C-AB19-A07601A576EE");
    static readonly Guid Texture2D = new("6F15AAF2-D208-4E89-9AB4-489535D34F9C");
    static nint _device, _context;               // ID3D11Device, its immediate ID3D11DeviceContext
    static CompositionGraphicsDevice? _graphics;

    /// <summary>Whether the GPU device was lost since the last look. The lost device is let go; the next picture
    /// makes a new one.</summary>
    public static unsafe bool DeviceLost()
    {
        lock (Gate)
        {
            if (_device == 0) return false;
            var reason = Call<int>(_device, 39);     // ID3D11Device::GetDeviceRemovedReason
            if (reason == 0) return false;
            Log.Warn($"wallpaper: the graphics device was lost (0x{reason:x8})");
            _graphics = null;
            Marshal.Release(_context);
            Marshal.Release(_device);
            _device = _context = 0;
            return true;
        }
    }

    /// <summary>Decodes a picture, or a frame of a video (Windows' thumbnail of it), at about the size that covers
    /// width × height and never larger than it is.</summary>
    internal static async Task<Pixels> Decode(string path, int width, int height)
    {
        using var stream = await Open(path);
        var decoder = await BitmapDecoder.CreateAsync(stream);
        var fit = Math.Min(1, Math.Max((double)width / decoder.OrientedPixelWidth, (double)height / decoder.OrientedPixelHeight));
        var transform = new BitmapTransform
        {
            ScaledWidth = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * fit)),
            ScaledHeight = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * fit)),
            InterpolationMode = BitmapInterpolationMode.Fant,
        };
        using var bitmap = await decoder.GetSoftwareBitmapAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.RespectExifOrientation, ColorManagementMode.ColorManageToSRgb);
        var bgra = new byte[bitmap.PixelWidth * bitmap.PixelHeight * 4];
        bitmap.CopyToBuffer(bgra.AsBuffer());
        return new Pixels(bitmap.PixelWidth, bitmap.PixelHeight, bgra);
    }

    static async Task<IRandomAccessStream> Open(string path)
    {
        if (!Wallpapers.IsVideo(path)) return await FileRandomAccessStream.OpenAsync(path, FileAccessMode.Read);
        var file = await StorageFile.GetFileFromPathAsync(path);
        return await file.GetThumbnailAsync(ThumbnailMode.VideosView, 1024, ThumbnailOptions.ResizeThumbnail);
    }

    /// <summary>Encodes pixels as a PNG, or a JPEG.</summary>
    internal static async Task<byte[]> Encode(Pixels pixels, bool png)
    {
        using var stream = new InMemoryRandomAccessStream();
        var encoder = await BitmapEncoder.CreateAsync(png ? BitmapEncoder.PngEncoderId : BitmapEncoder.JpegEncoderId, stream);
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, png ? BitmapAlphaMode.Premultiplied : BitmapAlphaMode.Ignore,
            (uint)pixels.Width, (uint)pixels.Height, 96, 96, pixels.Bgra);
        await encoder.FlushAsync();
        var bytes = new byte[stream.Size];
        using var reader = new DataReader(stream.GetInputStreamAt(0));
        await reader.LoadAsync((uint)bytes.Length);
        reader.ReadBytes(bytes);
        return bytes;
    }

    /// <summary>A small JPEG of a picture or a video, as a data address.</summary>
    internal static async Task<string> Thumb(string path) =>
        "data:image/jpeg;base64," + Convert.ToBase64String(await Encode(await Decode(path, 320, 180), png: false));

    /// <summary>Puts pixels on a new composition surface; on the compositor's thread.</summary>
    internal static unsafe CompositionDrawingSurface Surface(Compositor compositor, Pixels pixels)
    {
        lock (Gate)
        {
            _graphics ??= Graphics(compositor);
            var surface = _graphics.CreateDrawingSurface(new Size(pixels.Width, pixels.Height),
                DirectXPixelFormat.B8G8R8A8UIntNormalized, DirectXAlphaMode.Premultiplied);
            var drawing = Query(surface, DrawingSurfaceInterop);
            try
            {
                // ICompositionDrawingSurfaceInterop::BeginDraw gives the texture to write and where in it.
                var iid = Texture2D;
                nint texture;
                Point32 at;
                Check(Call<int>(drawing, 3, (nint)0, (nint)(&iid), (nint)(&texture), (nint)(&at)));
                try
                {
                    var box = new Box { Left = at.X, Top = at.Y, Right = at.X + pixels.Width, Bottom = at.Y + pixels.Height, Back = 1 };
                    fixed (byte* data = pixels.Bgra)     // ID3D11DeviceContext::UpdateSubresource
                        ((delegate* unmanaged[Stdcall]<nint, nint, uint, Box*, byte*, uint, uint, void>)(*(nint**)_context)[48])(
                            _context, texture, 0, &box, data, (uint)pixels.Width * 4, 0);
                }
                finally
                {
                    Marshal.Release(texture);
                    Check(Call<int>(drawing, 4));      // EndDraw
                }
            }
            finally { Marshal.Release(drawing); }
            return surface;
        }
    }

    // The compositor's graphics device over a Direct3D device of Bridge's own: the GPU's, else WARP.
    static unsafe CompositionGraphicsDevice Graphics(Compositor compositor)
    {
        if (_device == 0)
        {
            const uint BgraSupport = 0x20, SdkVersion = 7;
            var hr = D3D11CreateDevice(0, 1, 0, BgraSupport, 0, 0, SdkVersion, out _device, out _, out _context);
            if (hr < 0) hr = D3D11CreateDevice(0, 5, 0, BgraSupport, 0, 0, SdkVersion, out _device, out _, out _context);
            Check(hr);
        }
        var interop = Query(compositor, CompositorInterop);
        try
        {
            nint device;
            Check(Call<int>(interop, 5, _device, (nint)(&device)));   // ICompositorInterop::CreateGraphicsDevice
            try { return MarshalInspectable<CompositionGraphicsDevice>.FromAbi(device); }
            finally { Marshal.Release(device); }
        }
        finally { Marshal.Release(interop); }
    }

    static nint Query(object winrt, Guid iid)
    {
        var unknown = MarshalInspectable<object>.FromManaged(winrt);
        try
        {
            Check(Marshal.QueryInterface(unknown, in iid, out var found));
            return found;
        }
        finally { Marshal.Release(unknown); }
    }

    unsafe static T Call<T>(nint self, int slot) where T : unmanaged =>
        ((delegate* unmanaged[Stdcall]<nint, T>)(*(nint**)self)[slot])(self);

    unsafe static T Call<T>(nint self, int slot, nint a, nint b) where T : unmanaged =>
        ((delegate* unmanaged[Stdcall]<nint, nint, nint, T>)(*(nint**)self)[slot])(self, a, b);

    unsafe static T Call<T>(nint self, int slot, nint a, nint b, nint c, nint d) where T : unmanaged =>
        ((delegate* unmanaged[Stdcall]<nint, nint, nint, nint, nint, T>)(*(nint**)self)[slot])(self, a, b, c, d);

    static void Check(int hr) => Marshal.ThrowExceptionForHR(hr);

    [DllImport("d3d11.dll")]
    static extern int D3D11CreateDevice(nint adapter, int driverType, nint software, uint flags, nint featureLevels, uint levels,
        uint sdkVersion, out nint device, out int level, out nint context);

    [StructLayout(LayoutKind.Sequential)] struct Point32 { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)] struct Box { public int Left, Top, Front, Right, Bottom, Back; }
}

/// <summary>Decoded pixels: premultiplied BGRA, four bytes a pixel, row after row.</summary>
internal sealed record Pixels(int Width, int Height, byte[] Bgra);

/// <summary>How a picture lies on the window: covering it or fitting in it (both centred), or at its top-left as it is.</summary>
internal enum Placement { Cover, Fit, TopLeft }

/// <summary>A picture's brightness, coarse: the mean relative luminance (0 to 1) of each square of its pixels.</summary>
internal sealed class LumaMap
{
    const int Across = 96;
    static readonly float[] Linear = Enumerable.Range(0, 256).Select(c => ToLinear(c / 255f)).ToArray();
    readonly int _width, _height, _step, _columns;
    readonly float[] _cells;
    readonly Placement _placement;

    LumaMap(int width, int height, int step, int columns, float[] cells, Placement placement) =>
        (_width, _height, _step, _columns, _cells, _placement) = (width, height, step, columns, cells, placement);

    internal static LumaMap Of(Pixels p, Placement placement)
    {
        var step = Math.Max(1, (p.Width + Across - 1) / Across);
        var columns = (p.Width + step - 1) / step;
        var cells = new float[columns * ((p.Height + step - 1) / step)];
        var counts = new int[cells.Length];
        var stride = Math.Max(1, step / 4);      // every pixel of a small picture, one in a few of a large one
        for (var y = 0; y < p.Height; y += stride)
            for (var x = 0; x < p.Width; x += stride)
            {
                var i = (y * p.Width + x) * 4;
                var cell = y / step * columns + x / step;
                cells[cell] += 0.2126f * Linear[p.Bgra[i + 2]] + 0.7152f * Linear[p.Bgra[i + 1]] + 0.0722f * Linear[p.Bgra[i]];
                counts[cell]++;
            }
        for (var c = 0; c < cells.Length; c++) cells[c] /= Math.Max(1, counts[c]);
        return new LumaMap(p.Width, p.Height, step, columns, cells, placement);
    }

    /// <summary>The brightness at a point of a width × height window; null where the picture doesn't reach.</summary>
    internal float? At(float x, float y, int width, int height)
    {
        var scale = _placement switch
        {
            Placement.Cover => Math.Max((float)width / _width, (float)height / _height),
            Placement.Fit => Math.Min((float)width / _width, (float)height / _height),
            _ => 1f,
        };
        var (ox, oy) = _placement == Placement.TopLeft ? (0f, 0f) : ((width - _width * scale) / 2, (height - _height * scale) / 2);
        float ix = (x - ox) / scale, iy = (y - oy) / scale;
        if (ix < 0 || iy < 0 || ix >= _width || iy >= _height) return null;
        return _cells[(int)iy / _step * _columns + (int)ix / _step];
    }

    /// <summary>The relative luminance of an sRGB colour, channels 0 to 1.</summary>
    internal static float Luminance(float r, float g, float b) => 0.2126f * ToLinear(r) + 0.7152f * ToLinear(g) + 0.0722f * ToLinear(b);

    static float ToLinear(float c) => c <= 0.04045f ? c / 12.92f : MathF.Pow((c + 0.055f) / 1.055f, 2.4f);
}
