// The Files strip: every download, where it is, whether it has been checked.
//
// Every file is scanned by Microsoft Defender once it has finished, and shows
// "scanning" only until that is done. Files that can carry code are first
// saved to a holding folder instead of where WebView2 meant to put them:
//
//   anything that is not plainly media, documents, text, fonts, maps or models
//   any ZIP, because an archive can carry executables inside it
//
// Every file still there after the scan is stamped as having come from the
// internet, the same label Windows puts on any browser download.
//
//   Download   the file is saved, to the holding folder if it is sealed
//   Scan       Microsoft Defender looks the file over
//   Keep       a sealed file that came back clean moves to Downloads

using System.Diagnostics;
using System.IO.Compression;
using System.Runtime.InteropServices;
using Bridge.Host.Contracts;
using Bridge.Kit.Ipc;
using Bridge.Kit.Storage;
using Microsoft.Web.WebView2.Core;

namespace Bridge.Host.Web;

internal sealed class Downloads
{
    public Action<string, object?>? Announce { get; set; }

    readonly Store _s = AtomicFile.Read<Store>(File);
    readonly Dictionary<string, Live> _live = [];

    // Files whose page lived in a private tab: they stay out of anything that
    // is written down, and their rows are dropped once the tab goes.
    // Concurrency: every read and write of _s and _private takes lock(_s) first.
    readonly HashSet<string> _private = [];

    int _seq;

    public Downloads()
    {
        // What we were writing when we started is not something still going on:
        // the stream it was writing to is gone. Mark it failed so it can be
        // retried, instead of being counted as active forever.
        foreach (var d in _s.Items.Where(d => d.State is "downloading" or "scanning"))
            d.State = "failed";
    }

    public DownloadList Get() { lock (_s) return new() { Items = [.. _s.Items] }; }

    public void Start(CoreWebView2 web, CoreWebView2DownloadStartingEventArgs e, bool privateTab = false)
    {
        e.Handled = true;                                   // we own it end to end
        var op = e.DownloadOperation;
        var name = Path.GetFileName(e.ResultFilePath);
        var sealIt = MustReview(name) || ArchiveTypes.Contains(Path.GetExtension(name));

        // Media (jpg, mp3, mp4...) can't carry code. Everything else gets
        // sealed where Windows won't run it loose, so "Open" can't hand a
        // .vbs or a .cmd to the user without them seeing the Defender result.
        // Only a list of safe types is trusted, never a list of what is dangerous.
        var held = new Live { Op = op, FinalPath = e.ResultFilePath, Web = web };
        if (sealIt)
        {
            Directory.CreateDirectory(Holding);
            // Setting ResultFilePath inside the Starting handler is what redirects the save;
            // Unique picks "name (1).ext" and so on if the holding folder already has that name.
            e.ResultFilePath = Unique(Path.Combine(Holding, name));   // WebView2 saves here instead, silently
        }

        var d = new Download
        {
            Id = $"d{DateTime.Now:yyyyMMddHHmmss}-{++_seq}",
            Name = name,
            Path = e.ResultFilePath,
            Url = op.Uri,
            Program = sealIt,
            Total = op.TotalBytesToReceive ?? 0,
            State = "downloading",
            Time = DateTimeOffset.Now.ToString("o")
        };
        lock (_s)
        {
            _s.Items.Insert(0, d);
            if (privateTab) _private.Add(d.Id);  // kept off disk, dropped when the tab goes
        }
        _live[d.Id] = held;

        op.BytesReceivedChanged += (_, _) =>
        {
            d.Received = op.BytesReceived;
            d.Total = op.TotalBytesToReceive ?? 0;
            // Only WebView2 BytesReceivedChanged events count down, so there
            // is no 250 ms ticker keeping the heartbeat alive while idle.
            d.Seconds = Math.Max(0, Math.Round((op.EstimatedEndTime - DateTime.Now).TotalSeconds));
            Tell(false);
        };
        op.StateChanged += async (_, _) =>
        {
            switch (op.State)
            {
                case CoreWebView2DownloadState.Interrupted:
                    d.State = op.InterruptReason == CoreWebView2DownloadInterruptReason.UserCanceled ? "cancelled" : "failed";
                    d.Seconds = null;
                    Save();
                    Tell(true);
                    break;
                case CoreWebView2DownloadState.Completed:
                    // Overwrite from the operation itself, since the last BytesReceivedChanged can
                    // come before the final count. Total is raised to Received so the bar never
                    // ends below 100%.
                    d.Received = op.BytesReceived;   // the final figure is missing on a fast download
                    d.Total = Math.Max(d.Total, d.Received);
                    d.Seconds = null;
                    // The row leaves _live before scanning, so cancel and resume no longer reach
                    // this download.
                    _live.Remove(d.Id);
                    await Scan(d);
                    break;
            }
        };
        Save();
        Tell(true);
    }

    /// Ask Defender. Scanning is exactly what Defender is for, and it looks at
    /// the bytes rather than trusting the name.
    async Task Scan(Download d)
    {
        d.State = "scanning";
        Tell(true);
        var scan = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Windows Defender", "MpCmdRun.exe");
        int code = -1; var output = "";
        try
        {
            // The scan reads the file where it is and never writes to it.
            // 3 = custom scan.
            var si = new ProcessStartInfo(scan, $"-Scan -ScanType 3 -File \"{d.Path}\"")
                { UseShellExecute = false, CreateNoWindow = true, RedirectStandardOutput = true };
            using var p = Process.Start(si); output = await p!.StandardOutput.ReadToEndAsync();  // Defender's own words on a good day
            await p.WaitForExitAsync(); code = p.ExitCode;
        }
        catch (Exception ex) { Log.Warn("download scan couldn't run: " + ex.Message); }


        var present = System.IO.File.Exists(d.Path!);
        // A file gone by the time the scan returns is reported as removed. Exit code 0 means
        // clean; any other code, including -1 when the scanner could not start, leaves the file
        // "unchecked" so retry can scan it again without downloading.
        d.State = !present ? "removed" : code == 0 ? (d.Program ? "review" : "done") : "unchecked";
        // The zone mark goes on after the scan, on whatever file is still there. A private
        // download gets the zone without its origin.
        if (present) EnsureMark(d.Path!, IsPrivate(d) ? null : d.Url);

        // A clean archive still isn't a file: it is a bag of files, and the
        // user should look in it before anything comes out. One that is
        // already things we will happily open is left to open.
        if (d.State == "review" && ArchiveTypes.Contains(Path.GetExtension(d.Name)) && !ArchiveHoldsRisk(d.Path!))
        {
            var dest = Unique(Path.Combine(DownloadsFolder(), d.Name));
            System.IO.File.Move(d.Path!, dest);
            EnsureMark(dest, IsPrivate(d) ? null : d.Url);
            d.Path = dest; d.Name = Path.GetFileName(dest);
            d.State = "done"; d.Program = false;
        }

        var shown = IsPrivate(d) ? "(private)" : d.Name;   // a private tab's names stay out of the log
        if (d.State == "unchecked")
            Log.Warn($"download scan of {shown} failed ({code}): {(IsPrivate(d) ? "" : output.Trim())}");
        Log.Info($"download {shown}: scan {code} → {d.State}");
        Save();
        Tell(true);
    }

    public async Task<object> Act(DownloadAct a)
    {
        Download d;
        // With no id, d is null and only "folder" and "clear" do anything; every per-row action
        // checks for null first.
        lock (_s) d = a.Id is null ? null! : _s.Items.FirstOrDefault(x => x.Id == a.Id)!;
        switch (a.Action)
        {
            case "folder":                                     // open the downloads folder
                OpenFolder(null);
                break;
            case "clear":
                // Rows still downloading, scanning or waiting for keep/discard survive a clear.
                lock (_s) _s.Items.RemoveAll(x => x.State is not ("downloading" or "scanning" or "review"));   // waiting on the user always stays
                break;
            case "cancel":
                if (d is not null && _live.TryGetValue(d.Id, out var live)) live.Op.Cancel();
                break;
            case "retry":
                if (d is not null)
                {
                    // Nothing downloaded, only the check failed: don't pull the
                    // file again, just scan it.
                    if (d.State == "unchecked") { await Scan(d); return new Ack { Ok = true }; }
                    // Resume the download under the same id so the row doesn't
                    // flash out and back in (which reads as the list shifting).
                    if (_live.TryGetValue(d.Id, out var held) && held.Op.CanResume)
                    { held.Op.Resume(); d.State = "downloading"; }
                    else                                          // …it can't resume: fetch it again
                    {
                        // The private flag is read before the row goes, since IsPrivate only looks
                        // at _private, and the url must not be passed on from a private tab.
                        var wasPrivate = IsPrivate(d);           // before the row goes
                        lock (_s) _s.Items.Remove(d);
                        // Fetch it again through the webview it came from if
                        // that is still known; otherwise hand the url to Retry,
                        // unless it came from a private tab.
                        if (_live.Remove(d.Id, out var parkedRetry) && parkedRetry.Web is not null)
                            parkedRetry.Web.Navigate(d.Url);
                        else if (!wasPrivate) Retry?.Invoke(d.Url);
                    }
                }
                break;
            case "open":                                       // opens only a file that is done; a sealed one stays shut away
                // Only rows in "done" open, so a file in review or unchecked is never launched by
                // the shell.
                if (d is not null && d.State == "done" && d.Path is { } openPath && System.IO.File.Exists(openPath))
                    Process.Start(new ProcessStartInfo(openPath) { UseShellExecute = true });
                break;
            case "show":
                if (d?.Path is not null) OpenFolder(d.Path);
                break;
            case "keep":                                       // a file Defender looked at and reported clean
                // The move goes to the user's Downloads folder under a free name; the zone mark is
                // written again because it belongs to the file and has to be checked on the new
                // path.
                if (d?.State == "review" && d.Path is { } keepPath && System.IO.File.Exists(keepPath))
                {
                    var dest = Unique(Path.Combine(DownloadsFolder(), d.Name));
                    System.IO.File.Move(keepPath, dest);
                    EnsureMark(dest, IsPrivate(d) ? null : d.Url);
                    d.Path = dest; d.Name = Path.GetFileName(dest);
                    d.State = "done";
                }
                break;
            case "discard":                                    // throw it away instead
                if (d is not null)
                {
                    if (d.Path is { } discardPath && System.IO.File.Exists(discardPath)) System.IO.File.Delete(discardPath);
                    lock (_s) _s.Items.Remove(d);
                }
                break;
            case "remove":                                     // take the row away, leave the file
                if (d is not null) lock (_s) _s.Items.Remove(d);
                break;
        }
        Save();
        Tell(true);
        return new Ack { Ok = true };
    }

    /// Fetches a url again when its download can neither resume nor be
    /// replayed in the webview it came from.
    public Action<string>? Retry { get; set; }

    // --- where the files are -------------------------------------------

    // Windows saves to Downloads — and to wherever the user moved that folder,
    // which is why this asks the shell rather than assuming C:\Users\<me>\Downloads.
    static string DownloadsFolder()
    {
        var f = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        // If the shell call throws, the fallback is a Downloads folder under the user profile.
        try { f = KnownFolder(new Guid("374DE290-123F-4565-9164-39C4925E467B")); }   // FOLDERID_Downloads
        catch { f = Path.Combine(f, "Downloads"); }
        return f;
    }

    // GetFolderPath does not know the Downloads known folder, so the folder
    // is read from the shell directly.
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHGetKnownFolderPath(
        [MarshalAs(UnmanagedType.LPStruct)] Guid id, uint flags, nint token, out nint path);

    static string KnownFolder(Guid id)
    {
        // PreserveSig = false turns a failing HRESULT into an exception, which DownloadsFolder
        // catches. The string the shell returns is freed with CoTaskMem as it requires.
        SHGetKnownFolderPath(id, 0, 0, out var p);
        try { return Marshal.PtrToStringUni(p)!; }
        finally { Marshal.FreeCoTaskMem(p); }
    }

    static void OpenFolder(string? select)
    {
        if (select is not null && System.IO.File.Exists(select)) Process.Start("explorer.exe", $"/select,\"{select}\"");
        else Process.Start(new ProcessStartInfo(DownloadsFolder()) { UseShellExecute = true });
    }

    static string Unique(string path)
    {
        if (!System.IO.File.Exists(path)) return path;
        var dir = Path.GetDirectoryName(path)!; var name = Path.GetFileNameWithoutExtension(path); var ext = Path.GetExtension(path);
        // The loop ends at the first free number; it has no upper bound.
        for (int i = 1; ; i++) { var p = Path.Combine(dir, $"{name} ({i}){ext}"); if (!System.IO.File.Exists(p)) return p; }
    }

    // WebMessageReceived lives on whichever window's WebView2 raised it,
    // so a second window's Start can land next to the main window's
    // BytesReceivedChanged: every read and write of _private and _s.Items
    // goes through the same lock.
    bool IsPrivate(Download d) { lock (_s) return _private.Contains(d.Id); }

    /// What actually gets written down: the list without anything a private
    /// window downloaded.
    internal List<Download> Saved()
    {
        lock (_s) return _s.Items.Where(x => !_private.Contains(x.Id)).ToList();
    }

    /// A private tab has just been closed: the rows of its finished downloads
    /// are dropped; their files stay where they are. The ones still in flight
    /// stay — a tab going away doesn't cut off someone's download.
    public void ForgetPrivate()
    {
        lock (_s)
        {
            // In-flight private rows stay private, and their ids stay in _private so they are
            // still kept off disk once they finish.
            _s.Items.RemoveAll(x => _private.Contains(x.Id) && x.State is not ("downloading" or "scanning"));
            // Ids whose rows are gone are dropped so _private cannot grow without limit.
            _private.IntersectWith(_s.Items.Select(x => x.Id));
        }
        Tell(true);
    }

    void Save()
    {
        lock (_s)
        {
            // Only the first 200 rows are kept; new rows are inserted at the front, so the oldest
            // are the ones cut. Private rows count toward the 200 even though they are never
            // written.
            if (_s.Items.Count > 200) _s.Items.RemoveRange(200, _s.Items.Count - 200);
            // Saved() takes lock(_s) again on the same thread, which Monitor allows, so the
            // filtered list and the trim come from one consistent view.
            AtomicFile.Write(File, new Store { Items = Saved() });
        }
    }

    /// Percent done arrives several times a second on a fast download, and
    /// pushing every tick is a re-render per tick. A handful is plenty for a bar.
    long _lastTell;
    void Tell(bool now)
    {
        var t = Environment.TickCount64;
        // Progress ticks within 250 ms of the last push are dropped; state changes pass now=true
        // and always go out. A tick is only sent when a later event arrives, so the last progress
        // before an idle pause can be stale.
        if (!now && t - _lastTell < 250) return;
        _lastTell = t;
        Announce?.Invoke(Methods.DownloadsChanged, Get());
    }

    // --- what is sealed, and why ----------------------------------------

    // Files that are plainly data: a picture, a song, a video, plain text, a
    // document, a font, a map or a model. Everything else is sealed and
    // scanned before use, including a ZIP, which can carry executables.
    static readonly HashSet<string> SafeTypes = new(StringComparer.OrdinalIgnoreCase)
    {
        // pictures
        ".jpg", ".jpeg", ".png", ".gif", ".webp", ".bmp", ".avif", ".heic", ".heif", ".tif", ".tiff", ".ico", ".raw", ".dng",
        // sound
        ".mp3", ".wav", ".flac", ".ogg", ".oga", ".opus", ".m4a", ".aac", ".wma", ".mid", ".midi",
        // video
        ".mp4", ".m4v", ".mkv", ".webm", ".mov", ".avi", ".wmv", ".mpg", ".mpeg", ".3gp",
        // text and the subtitles that go with it
        ".txt", ".md", ".csv", ".tsv", ".log", ".srt", ".vtt", ".ass", ".nfo",
        // documents the office package and the reader both open
        ".pdf", ".epub", ".docx", ".xlsx", ".pptx", ".odt", ".ods", ".odp",
        // bundles that carry no code of their own
        ".ttf", ".otf", ".woff", ".woff2", ".torrent",
        // maps and models
        ".gpx", ".kml", ".stl", ".3mf", ".obj", ".gcode",
    };

    // Archives: sealed and scanned, then looked into to see what they hold.
    static readonly HashSet<string> ArchiveTypes = new(StringComparer.OrdinalIgnoreCase) { ".zip" };

    /// True when a file's type is neither plainly safe nor an archive. There
    /// is no list of dangerous extensions anywhere: only what is plainly a
    /// file and nothing else passes without review.
    internal static bool MustReview(string name)
    {
        // Trailing dots and spaces are trimmed first, since Windows drops them from file names, so
        // "x.exe." is judged as ".exe". An empty extension is not in either set and so is sealed.
        var ext = Path.GetExtension(name.TrimEnd('.', ' '));
        return !SafeTypes.Contains(ext) && !ArchiveTypes.Contains(ext);
    }

    /// True when the archive holds anything other than plain files, or could
    /// not be read far enough to be sure it holds nothing else.
    internal static bool ArchiveHoldsRisk(string path)
    {
        try
        {
            using var zip = ZipFile.OpenRead(path);
            // Entries ending in '/' are folders and are skipped. A nested ZIP counts as a risk,
            // because its contents are not looked into.
            return zip.Entries.Any(e =>
                !e.FullName.EndsWith('/')
                && (MustReview(e.Name) || ArchiveTypes.Contains(Path.GetExtension(e.Name))));
        }
        catch { return true; }
    }

    /// The label Windows reads as "downloaded from the internet" (zone 3),
    /// left alone if it is already there. Where the address is an http or
    /// https one, its origin is named too.
    internal static void EnsureMark(string path, string? from)
    {
        try
        {
            var aside = path + ":Zone.Identifier";
            // An existing zone 3 mark is left as it is, so it is never overwritten by one without
            // HostUrl.
            if (System.IO.File.Exists(aside) && System.IO.File.ReadAllText(aside).Contains("ZoneId=3")) return;
            var host = from is not null && Uri.TryCreate(from, UriKind.Absolute, out var u)
                && u.Scheme is "https" or "http"
                    ? $"HostUrl={u.GetLeftPart(UriPartial.Authority)}/\r\n" : "";
            System.IO.File.WriteAllText(aside, $"[ZoneTransfer]\r\nZoneId=3\r\n{host}");
        }
        catch (Exception ex) { Log.Warn("download: couldn't mark it as from the internet: " + ex.Message); }
    }

    static string File => Path.Combine(Paths.Root, "downloads.json");

    // Where a sealed file stays until it has been scanned and kept: in the
    // temp folder, away from the Downloads folder.
    static string Holding => Path.Combine(Path.GetTempPath(), "Bridge unchecked downloads");

    sealed class Store { public List<Download> Items { get; set; } = []; }
    sealed class Live
    {
        public CoreWebView2DownloadOperation Op = null!;
        // The webview the file came through, so a retry can fetch it there again.
        public CoreWebView2? Web;
        public string FinalPath = "";   // where WebView2 meant to save it before it was sealed
    }
}
