using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Web.WebView2.Core;
using Bridge.Kit.Ipc;

namespace Bridge.Kit.Web;

/// <summary>
/// Passes to files on this PC: an address under https://files.bridge/ through which Bridge's and the add-ons' pages
/// may read one named file for a few minutes, and nothing else.
/// </summary>
public static class FilePasses
{
    const string Host = "files.bridge";
    static readonly TimeSpan Life = TimeSpan.FromMinutes(5);   // the add-ons' passes are handed out again every four
    static readonly ConcurrentDictionary<string, (string Path, DateTime Until)> Passes = new();

    /// <summary>An address for each of the files a page named (files.grant), only right after a press.</summary>
    public static List<string> Grant(IReadOnlyList<string> paths, bool gesture)
    {
        if (!gesture) throw new Plain("Files open from a click. Click again.");
        return paths.Select(p => Path.IsPathFullyQualified(p) && File.Exists(p)
            ? Issue(p)
            : throw new Plain($"“{Path.GetFileName(p)}” isn't there any more.")).ToList();
    }

    /// <summary>The files an add-on's back end vouched for, each with its address, for its pages (files.granted).</summary>
    public static object ForVouched(List<string> vouched) =>
        vouched.Where(File.Exists).Select(p => new { path = p, url = Issue(p) }).ToList();

    /// <summary>The paths a back end's files.shown notice vouches for: {"paths": [full paths]}.</summary>
    public static List<string> VouchedIn(JsonElement? param) =>
        param is { ValueKind: JsonValueKind.Object } o && o.TryGetProperty("paths", out var a) && a.ValueKind == JsonValueKind.Array
            ? a.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!)
                .Where(Path.IsPathFullyQualified).Distinct().ToList()
            : [];

    static string Issue(string path)
    {
        var now = DateTime.UtcNow;
        foreach (var (key, pass) in Passes) if (pass.Until < now) Passes.TryRemove(key, out _);
        var token = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(16));
        Passes[token] = (Path.GetFullPath(path), now + Life);
        return $"https://{Host}/{token}/{Uri.EscapeDataString(Path.GetFileName(path))}";
    }

    /// <summary>Has the view answer the passes' addresses from the files they name.</summary>
    internal static void Serve(CoreWebView2 web)
    {
        web.AddWebResourceRequestedFilter($"https://{Host}/*", CoreWebView2WebResourceContext.All);
        web.WebResourceRequested += (_, a) =>
        {
            var uri = new Uri(a.Request.Uri);
            if (uri.Host != Host) return;
            var token = uri.AbsolutePath.Split('/', StringSplitOptions.RemoveEmptyEntries).FirstOrDefault() ?? "";
            try
            {
                if (Passes.TryGetValue(token, out var pass) && pass.Until > DateTime.UtcNow)
                {
                    var file = new FileStream(pass.Path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
                    a.Response = web.Environment.CreateWebResourceResponse(file, 200, "OK",
                        $"Content-Type: {TypeOf(pass.Path)}\nAccess-Control-Allow-Origin: *");
                    return;
                }
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            a.Response = web.Environment.CreateWebResourceResponse(null, 404, "Not Found", "");
        };
    }

    // Pages and scripts are served as text, so a file never runs as a page.
    static string TypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".bmp" => "image/bmp",
        ".svg" => "image/svg+xml",
        ".mp4" or ".m4v" => "video/mp4",
        ".webm" => "video/webm",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        ".pdf" => "application/pdf",
        ".json" => "application/json",
        ".txt" or ".md" or ".csv" or ".html" or ".htm" or ".js" => "text/plain; charset=utf-8",
        _ => "application/octet-stream",
    };
}
