using Microsoft.Web.WebView2.Core;
using Windows.Graphics.Imaging;

namespace Bridge.Kit.Web;

/// <summary>Pictures of a page (theme.picture).</summary>
public static class PagePictures
{
    /// <summary>
    /// The region (x, y, width, height, in the page's own pixels, the page being pageWidth wide) of what the view shows,
    /// scaled to outWidth pixels wide, as a PNG data address.
    /// </summary>
    public static async Task<string> Take(CoreWebView2 web, double x, double y, double width, double height, double pageWidth, int outWidth)
    {
        using var shot = new MemoryStream();
        await web.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, shot);
        shot.Position = 0;
        var decoder = await BitmapDecoder.CreateAsync(shot.AsRandomAccessStream());

        // Page pixels to the capture's, then the capture scaled so the region comes out outWidth wide.
        outWidth = Math.Max(1, outWidth);
        var toShot = decoder.PixelWidth / Math.Max(1, pageWidth);
        var k = outWidth / Math.Max(1, width * toShot);
        var w = (uint)Math.Max(1, Math.Round(decoder.PixelWidth * k));
        var h = (uint)Math.Max(1, Math.Round(decoder.PixelHeight * k));
        var left = (uint)Math.Clamp(Math.Round(x * toShot * k), 0, w - 1);
        var top = (uint)Math.Clamp(Math.Round(y * toShot * k), 0, h - 1);
        var transform = new BitmapTransform
        {
            ScaledWidth = w, ScaledHeight = h, InterpolationMode = BitmapInterpolationMode.Fant,
            Bounds = new BitmapBounds
            {
                X = left, Y = top,
                Width = (uint)Math.Clamp(outWidth, 1, w - left),
                Height = (uint)Math.Clamp(Math.Round(height * toShot * k), 1, h - top),
            },
        };
        var pixels = await decoder.GetPixelDataAsync(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform,
            ExifOrientationMode.IgnoreExifOrientation, ColorManagementMode.DoNotColorManage);

        using var png = new MemoryStream();
        var encoder = await BitmapEncoder.CreateAsync(BitmapEncoder.PngEncoderId, png.AsRandomAccessStream());
        encoder.SetPixelData(BitmapPixelFormat.Bgra8, BitmapAlphaMode.Premultiplied, transform.Bounds.Width, transform.Bounds.Height, 96, 96, pixels.DetachPixelData());
        await encoder.FlushAsync();
        return "data:image/png;base64," + Convert.ToBase64String(png.ToArray());
    }
}
