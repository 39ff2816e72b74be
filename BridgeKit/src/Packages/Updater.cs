using System.Diagnostics;
using System.Net.Http.Json;
using System.Text.Json;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;

namespace Bridge.Kit.Packages;

/// <summary>What a package's feed offers, as Updater.Check read it.</summary>
public class UpdateState
{
    public bool Available { get; set; }
    public string? Current { get; set; }
    public string? Version { get; set; }
    public string? Notes { get; set; }
    public string? Error { get; set; }
}

/// <summary>
/// Updates from a package's own feed, a JSON object such as
/// {"version":"2.1.0","url":"https://…/setup.exe","sig":"…","notes":"…"}: sig is the base64
/// ed25519 signature of the installer's bytes by the manifest's Publisher.Key.
/// </summary>
public static class Updater
{
    const string Unreachable = "Its update feed couldn't be reached. Check your connection and try again.";
    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(30) };

    sealed class Offer
    {
        public string Version { get; set; } = "";
        public string Url { get; set; } = "";
        public string Sig { get; set; } = "";
        public string? Notes { get; set; }
    }

    /// <summary>What the feed offers; Available only for a version above the installed one.</summary>
    public static async Task<UpdateState> Check(InstalledPackage package)
    {
        var (offer, error) = await Read(package);
        return offer == null
            ? new UpdateState { Current = package.Version, Error = error }
            : new UpdateState
            {
                Available = Newer(offer.Version, package.Version), Current = package.Version,
                Version = offer.Version, Notes = offer.Notes,
            };
    }

    /// <summary>
    /// Downloads the newer installer the feed names into a new "Bridge update …" temp folder and
    /// gives its path once its signature checks out; otherwise nothing is left and Error says why.
    /// </summary>
    public static async Task<(string? Path, string? Version, string? Error)> Fetch(InstalledPackage package, Action<int>? percent)
    {
        if (KeyOf(package.Manifest?.Publisher?.Key) is not { } key)
            return (null, null, "It names no publisher key to check its download against.");
        var (offer, error) = await Read(package);
        if (offer == null) return (null, null, error);
        if (!Newer(offer.Version, package.Version)) return (null, null, "It is already up to date.");
        byte[] sig;
        try { sig = Convert.FromBase64String(offer.Sig); }
        catch (FormatException) { return (null, null, "Its update isn't signed, so it wasn't downloaded."); }

        var folder = Path.Combine(Path.GetTempPath(), $"Bridge update {package.Id} {Guid.NewGuid():N}");
        var path = Path.Combine(Directory.CreateDirectory(folder).FullName, $"{package.Id}-{offer.Version}-setup.exe");
        var signer = new Ed25519Signer();
        signer.Init(false, key);
        try
        {
            using (var answer = await Http.GetAsync(offer.Url, HttpCompletionOption.ResponseHeadersRead))
            {
                answer.EnsureSuccessStatusCode();
                var length = answer.Content.Headers.ContentLength;
                await using var from = await answer.Content.ReadAsStreamAsync();
                await using var to = File.Create(path);
                var buffer = new byte[81920];
                long done = 0;
                int read, told = -1;
                while ((read = await from.ReadAsync(buffer)) > 0)
                {
                    await to.WriteAsync(buffer.AsMemory(0, read));
                    signer.BlockUpdate(buffer, 0, read);
                    done += read;
                    if (length > 0 && (int)(done * 100 / length.Value) is var now && now != told) percent?.Invoke(told = now);
                }
            }
            if (signer.VerifySignature(sig)) return (path, offer.Version, null);
            Forget(folder);
            return (null, null, "The download doesn't match its publisher's signature, so it was thrown away.");
        }
        catch (Exception ex) when (ex is HttpRequestException or IOException or TaskCanceledException or UnauthorizedAccessException)
        {
            Forget(folder);
            return (null, null, "The update couldn't be downloaded. Check your connection and try again.");
        }
    }

    /// <summary>Runs an installer silently, relaunching the app after it when asked, and gives its exit code.</summary>
    public static async Task<int> Run(string installer, bool reopen)
    {
        var args = "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART" + (reopen ? " /RELAUNCH=normal" : "");
        using var process = Process.Start(new ProcessStartInfo(installer, args) { UseShellExecute = false })
                            ?? throw new InvalidOperationException("the installer didn't start");
        await process.WaitForExitAsync();
        // The download's own folder goes once its installer is done.
        if (Path.GetFileName(Path.GetDirectoryName(installer))?.StartsWith("Bridge update ", StringComparison.Ordinal) == true)
            Forget(Path.GetDirectoryName(installer)!);
        return process.ExitCode;
    }

    static async Task<(Offer?, string?)> Read(InstalledPackage package)
    {
        if (package.Manifest?.Updates?.Feed is not { } feed) return (null, "It names nowhere to update from.");
        try
        {
            var offer = await Http.GetFromJsonAsync<Offer>(feed, JsonSerializerOptions.Web);
            return offer != null && Version.TryParse(offer.Version, out _)
                   && Uri.TryCreate(offer.Url, UriKind.Absolute, out var url) && url.Scheme is "https" or "http"
                ? (offer, null)
                : (null, "Its update feed couldn't be read.");
        }
        catch (JsonException) { return (null, "Its update feed couldn't be read."); }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or InvalidOperationException or UriFormatException or NotSupportedException)
        {
            return (null, Unreachable);
        }
    }

    // "2.1" and "2.1.0" are the same version; a current version that doesn't read is older than any.
    static bool Newer(string offered, string current) =>
        Version.TryParse(offered, out var next) && (!Version.TryParse(current, out var now) || Full(next) > Full(now));

    static Version Full(Version v) => new(v.Major, v.Minor, Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    // "ed25519:" and 64 hex digits, else null.
    static Ed25519PublicKeyParameters? KeyOf(string? key) =>
        key is { Length: 72 } && key.StartsWith("ed25519:", StringComparison.Ordinal)
        && key[8..].All(Uri.IsHexDigit)
            ? new Ed25519PublicKeyParameters(Convert.FromHexString(key[8..]), 0)
            : null;

    static void Forget(string folder)
    {
        try { Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
