using System.Diagnostics;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Bridge.Host.Contracts;
using Bridge.Host.Packages;
using Bridge.Host.Web;
using Bridge.Kit.Packages;
using Bridge.Kit.Storage;
using Bridge.Kit.Wallpaper;
using Bridge.Mode;

namespace Bridge.Host.Storage;

internal static class Backup
{
    // a backup comes from a downloads folder, so it is read with limits: no part over 64 MB, no more than 192 MB in all
    internal const long MaxEntry = 64L << 20;
    internal const long MaxTotal = 192L << 20;

    private const string DevUpdates = "This is Bridge (dev): it runs your own copy of the source, so it doesn't update itself.";

    private static readonly string[] Files = ["settings.json", "state.json", "bookmarks.json", "history.json", "downloads.json"];

    // what an app or extension is called in a backup: its id and its name
    internal sealed class Named { public string Id { get; set; } = ""; public string Name { get; set; } = ""; }
    private sealed class NamedFile { public List<Named> Items { get; set; } = new(); }
    private static readonly Regex ExtensionId = new("^[a-p]{32}\\z", RegexOptions.CultureInvariant);
    // a package's id, and the files of its data a backup may carry
    private static readonly Regex PackageId = new("^[a-z][a-z0-9]*(-[a-z0-9]+)*$", RegexOptions.CultureInvariant);
    private static readonly Regex PackageFile = new(@"^(settings\.json|state\.json|(docs|more)/[a-z0-9][a-z0-9-]{0,63}\.json)\z", RegexOptions.CultureInvariant);

    // every installed app that keeps data is asked to forget it
    public static void ResetPackages()
    {
        foreach (var p in PackagesWithData())
            if (Hook(p, "--reset-data")) Log.Info("factory reset: " + p.Id + " forgot its data");
    }

    // the data folder can't be cleared while Bridge runs on top of it, so a copy started with a fresh token does it
    // once Bridge has closed
    public static void Reset()
    {
        Log.Info("factory reset: clearing data after Bridge closes");
        // Passed as an argument and not through the environment, so only this copy and the file
        // know it.
        var token = Guid.NewGuid().ToString("N");
        // The file goes inside Paths.Root, which RunReset deletes, so a finished reset takes its
        // own request with it.
        File.WriteAllText(ResetRequest, token);
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            ArgumentList = { "--reset", Environment.ProcessId.ToString(), token }
        });
    }

    // a factory reset happens between Bridge closing and coming back: Reset writes this, starts a copy, and that copy
    // waits for Bridge to close and clears the data folder
    private static string ResetRequest => Path.Combine(Paths.Root, "reset-requested");

    // this file is on the disk, so anything running as you could write it. two things stop that: it carries a random
    // token that is handed to the copy on its command line, so a file written by something else doesn't match, and it
    // isn't honoured unless it's also fresh, so a stale file sitting around from before can't be replayed later
    internal static bool ResetRequested(string requestFile, string token)
    {
        try
        {
            // The token Reset writes is a Guid in "N" format, which is always 32 characters, so
            // any other length can't be one of ours.
            if (string.IsNullOrEmpty(token) || token.Length != 32 || !File.Exists(requestFile)) return false;
            // The two-minute window is measured from the file's last write time, so the copy has
            // to get this far soon after Reset writes it.
            if (DateTime.UtcNow - File.GetLastWriteTimeUtc(requestFile) > TimeSpan.FromMinutes(2)) return false;
            return File.ReadAllText(requestFile).Trim() == token;
        }
        catch { return false; }
    }

    // the reset deletes everything Paths.Root points at, so the one thing it must never be told is a directory that
    // isn't ours. a request with "..", a drive root, or a reparse point is refused outright
    internal static bool SafeToReset(string path, string localAppData)
    {
        if (string.IsNullOrWhiteSpace(path) || string.IsNullOrWhiteSpace(localAppData)) return false;
        if (!Path.IsPathFullyQualified(path) || !Path.IsPathFullyQualified(localAppData)) return false;
        // ".." is refused even inside a name, and so are shell and wildcard characters, before the
        // path is compared at all.
        if (path.Contains("..") || path.IndexOfAny(['%', '&', '|', '<', '>', '"', '*', '?']) >= 0) return false;
        var expected = Path.TrimEndingDirectorySeparator(Path.Combine(Path.GetFullPath(localAppData), AppInfo.DataFolder));
        // The only path accepted is LocalApplicationData joined with AppInfo.DataFolder, compared
        // case-insensitively after both are made full and trailing separators are trimmed.
        if (!string.Equals(Path.TrimEndingDirectorySeparator(Path.GetFullPath(path)), expected, StringComparison.OrdinalIgnoreCase)) return false;
        // If DataFolder came out empty, expected would be LocalApplicationData itself; this
        // catches the case where that is a bare drive root.
        if (Path.GetPathRoot(expected)?.TrimEnd('\\') == expected.TrimEnd('\\')) return false; // someone's whole AppData
        try
        {
            // A junction or symlink would have Directory.Delete follow it out of the data folder,
            // so a reparse point is refused. A path that doesn't exist yet passes.
            if (Directory.Exists(path) && new DirectoryInfo(path).Attributes.HasFlag(FileAttributes.ReparsePoint)) return false;
        }
        catch { return false; }
        return true;
    }

    // runs in the copy Bridge started: by now it has exited (it saves before it does), the files are free
    public static int RunReset(string pidText, string token)
    {
        // Exit codes: 3 means no valid request, 2 means the path was refused, 1 means the folder
        // is still there after the retries, and 0 means it was cleared.
        if (!ResetRequested(ResetRequest, token)) return 3; // a stray run should not be able to do this
        // A pid that doesn't parse, or a process that is already gone, skips the wait. After 60
        // seconds the reset goes ahead even if Bridge is still running.
        if (int.TryParse(pidText, out var pid))
            try { using var p = Process.GetProcessById(pid); p.WaitForExit(60000); } catch { }

        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        if (!SafeToReset(Paths.Root, local)) return 2;

        // retry, because another process can still have a file open for a moment
        for (var i = 0; i < 30 && Directory.Exists(Paths.Root); i++)
            try { Directory.Delete(Paths.Root, true); } catch { Thread.Sleep(1000); }

        // Bridge is started again whether or not the delete worked, so the user gets it back
        // either way.
        Process.Start(new ProcessStartInfo(Environment.ProcessPath!) { UseShellExecute = false });
        return Directory.Exists(Paths.Root) ? 1 : 0;
    }

    // a name in the folder that nothing has yet: name.zip, then name (2).zip and so on
    private static class FileNames
    {
        public static string Free(string dir, string name)
        {
            var path = Path.Combine(dir, name);
            if (!File.Exists(path) && !Directory.Exists(path)) return path;
            var stem = Path.GetFileNameWithoutExtension(name);
            var ext = Path.GetExtension(name);
            // There is no upper bound; the loop ends at the first name that is neither a file nor
            // a folder.
            for (var i = 2; ; i++)
            {
                var candidate = Path.Combine(dir, $"{stem} ({i}){ext}");
                if (!File.Exists(candidate) && !Directory.Exists(candidate)) return candidate;
            }
        }
    }
    public static BackupResult Export(bool withWallpapers = true)
    {
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Downloads");
            // A date-stamped name gets a " (2)", " (3)" and so on suffix from Free, so an earlier
            // backup from the same day is never overwritten.
            var path = FileNames.Free(folder, $"Bridge-backup-{DateTime.Now:yyyy-MM-dd}.zip");

            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                foreach (var f in Files)
                {
                    var src = Path.Combine(Paths.Root, f);
                    // A file that doesn't exist is just skipped, and Inspect only requires
                    // settings.json.
                    if (File.Exists(src)) zip.CreateEntryFromFile(src, f.Replace('\\', '/'));
                }

                // the names of the files in the wallpaper folder
                var images = Directory.Exists(Paths.WallpaperFolder)
                    ? Directory.GetFiles(Paths.WallpaperFolder).Select(Path.GetFileName).ToArray()
                    : Array.Empty<string>();
                using (var w = new StreamWriter(zip.CreateEntry("wallpapers.json").Open()))
                    w.Write(JsonSerializer.Serialize(images));

                ExportPackages(zip);

                // what is installed, by id and name, so a restore can tell which apps are missing
                using (var w = new StreamWriter(zip.CreateEntry("apps.json").Open()))
                    w.Write(JsonSerializer.Serialize(new NamedFile
                    {
                        Items = PackageList.All().Where(p => p.Usable && p.Id != "bridge" && p.Manifest.Kind != "bridge")
                            .Select(p => new Named { Id = p.Id, Name = p.Manifest.Name }).ToList()
                    }, AtomicFile.Json));

                // the installed extensions, by id and name
                using (var w = new StreamWriter(zip.CreateEntry("extensions.json").Open()))
                    w.Write(JsonSerializer.Serialize(new NamedFile { Items = Extensions.Installed() }, AtomicFile.Json));

                // the images themselves. Stored, not compressed: a JPEG gains nothing from Deflate
                if (withWallpapers)
                    foreach (var wallpaper in Directory.Exists(Paths.WallpaperFolder) ? Directory.GetFiles(Paths.WallpaperFolder) : Array.Empty<string>())
                        if (Wallpapers.Kinds.Contains(Path.GetExtension(wallpaper).ToLowerInvariant()))
                            zip.CreateEntryFromFile(wallpaper, "wallpapers/" + Path.GetFileName(wallpaper), CompressionLevel.NoCompression);
            }
            Log.Info("backup: exported " + path);
            return new BackupResult { Ok = true, Path = path };
        }
        catch (Exception ex) { return new BackupResult { Ok = false, Error = "Couldn't export. " + Errors.Plain(ex, "backup: export") }; }
    }

    // the ids in one list, first occurrence wins, capped. empty if the entry is missing, too big or isn't what it should be
    internal static List<Named> NamesIn(ZipArchive zip, string entry, Regex id)
    {
        var e = zip.GetEntry(entry);
        // 256 << 10 is 256 KB. The declared Length is checked first, and CopyAtMost enforces the
        // same cap in case that Length is false.
        if (e is null || e.Length > 256 << 10) return new();
        try
        {
            using var s = e.Open(); using var ms = new MemoryStream();
            CopyAtMost(s, ms, 256 << 10);
            return (JsonSerializer.Deserialize<NamedFile>(ms.ToArray(), AtomicFile.Json)?.Items ?? new List<Named>())
                .Where(n => n != null && n.Id.Length <= 48 && id.IsMatch(n.Id) && n.Name.Length is > 0 and <= 64
                    && !n.Name.Any(char.IsControl))
                .GroupBy(n => n.Id).Select(g => g.First()).Take(200).ToList();
        }
        catch (Exception ex) when (ex is JsonException || ex is InvalidDataException) { return new(); }
    }

    // those of a backup's apps that aren't installed here now
    internal static List<Named> Missing(ZipArchive zip, IReadOnlyCollection<string> installed) =>
        NamesIn(zip, "apps.json", PackageId)
            .Where(n => n.Id != "bridge" && n.Id.Contains('-') && !installed.Contains(n.Id)).ToList();

    // the extensions a restore asked for, read once on the next launch
    private static string ExtensionsWanted => Path.Combine(Paths.Root, "extensions-wanted.json");

    /// <summary>The "next launch" half of restore: the extensions a restored backup named that aren't installed yet.
    /// The list is read once and then removed.</summary>
    public static BackupPending Pending()
    {
        var pending = new BackupPending();
        try
        {
            if (!File.Exists(ExtensionsWanted)) return pending;

            var wanted = AtomicFile.Read<NamedFile>(ExtensionsWanted).Items;
            // The file is deleted before anything is filtered, so even an error below won't bring
            // the same list back on the next launch.
            File.Delete(ExtensionsWanted); // once. one that still does not install will not loop

            var have = Extensions.Installed().Select(x => x.Id).ToHashSet();
            pending.Extensions = wanted.Where(n => ExtensionId.IsMatch(n.Id) && !have.Contains(n.Id)).Take(200)
                .Select(n => new BackupNamed { Id = n.Id, Name = n.Name }).ToList();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { Log.Warn("backup: pending: " + ex.Message); }
        return pending;
    }

    // reads a backup without changing anything: what it holds, and the files a restore would write
    internal static (BackupPreview, Dictionary<string, byte[]>) Inspect(string zipPath)
    {
        var preview = new BackupPreview { Ok = false };
        var files = new Dictionary<string, byte[]>();
        using var zip = ZipFile.OpenRead(zipPath);
        // settings.json is the only entry treated as the mark of a backup, so a zip without it is
        // refused before anything is read.
        if (zip.GetEntry("settings.json") is null)
        {
            preview.Error = "That isn't a Bridge backup.";
            return (preview, files);
        }

        // One running total covers both the top-level files and the package entries further down,
        // so together they stay under MaxTotal.
        long total = 0;
        foreach (var name in Files)
        {
            var entry = zip.GetEntry(name.Replace('\\', '/'));
            if (entry is null) continue;
            // Length is what the entry claims. The loop rejects it here, and CopyAtMost stops the
            // actual read at the same limit.
            total += entry.Length;
            if (entry.Length > MaxEntry || total > MaxTotal)
            {
                preview.Error = "That backup is far bigger than Bridge makes them, so it wasn't opened.";
                // Every failure returns a fresh, empty dictionary, so Import never writes any part
                // of a backup that was rejected.
                return (preview, new Dictionary<string, byte[]>());
            }

            byte[] bytes;
            using (var s = entry.Open())
            using (var ms = new MemoryStream())
            {
                CopyAtMost(s, ms, MaxEntry);
                bytes = ms.ToArray();
            }

            JsonDocument doc;
            try { doc = JsonDocument.Parse(bytes.AsMemory(), new JsonDocumentOptions { MaxDepth = 64 }); }
            catch (JsonException)
            {
                preview.Error = "Part of that backup (" + Path.GetFileName(name) + ") is damaged, so nothing was restored.";
                return (preview, new Dictionary<string, byte[]>());
            }

            using (doc)
            {
                // Each file must be a JSON object at the root. Arrays and scalars are rejected
                // even when they parse.
                if (doc.RootElement.ValueKind != JsonValueKind.Object)
                {
                    preview.Error = "Part of that backup (" + Path.GetFileName(name) + ") isn't what Bridge writes, so nothing was restored.";
                    return (preview, new Dictionary<string, byte[]>());
                }

                switch (Path.GetFileName(name))
                {
                    case "settings.json":
                        preview.Parts.Add("Settings");
                        // background apps belong to this PC, so they're left out of what is restored
                        if (doc.RootElement.TryGetProperty("trayApps", out var tray) && tray.ValueKind == JsonValueKind.Array && tray.GetArrayLength() > 0)
                        {
                            preview.Parts.Add("not its background apps (pin those again yourself)");
                            // trayApps is removed from the bytes that get written, not only from
                            // the summary, so restoring never brings back this PC's background
                            // apps.
                            var settings = JsonNode.Parse(bytes.AsSpan())!.AsObject();
                            settings.Remove("trayApps");
                            bytes = Encoding.UTF8.GetBytes(settings.ToJsonString(AtomicFile.Json));
                        }
                        break;
                    case "state.json":
                        preview.Parts.Add("Tabs, web apps and places");
                        break;
                    case "history.json":
                        preview.Parts.Add("Browsing history");
                        break;
                    case "downloads.json":
                        preview.Parts.Add("The list of downloads");
                        break;
                    case "bookmarks.json":
                        preview.Parts.Add(Plural(CountUrls(doc.RootElement), "bookmark"));
                        break;
                }
            }
            // Files that were never parsed are not written, so Import only touches the names in
            // Files that really are in the zip.
            files[name] = bytes;
        }

        var walls = Walls(zip).Count;
        if (walls > 0) preview.Parts.Add(Plural(walls, "wallpaper"));

        var packages = PackageEntries(zip);
        foreach (var entry in packages.Values.SelectMany(x => x))
        {
            total += entry.Length;
            // Package entries are only measured here, not read. ImportPackages caps each one again
            // when it extracts it.
            if (entry.Length > MaxEntry || total > MaxTotal)
            {
                preview.Error = "That backup is far bigger than Bridge makes them, so it wasn't opened.";
                return (preview, new Dictionary<string, byte[]>());
            }
        }
        if (packages.Count > 0) preview.Parts.Add(packages.Count == 1 ? "1 app's data" : $"{packages.Count} apps' data");

        var extensions = NamesIn(zip, "extensions.json", ExtensionId).Count;
        if (extensions > 0) preview.Parts.Add(Plural(extensions, "extension") + " (you approve each one again)");

        var installed = PackageList.All().Where(p => p.Usable).Select(p => p.Id).ToHashSet();
        preview.Missing = Missing(zip, installed).Select(n => new BackupNamed { Id = n.Id, Name = n.Name }).ToList();
        preview.CanDownload = PackageHost.HasStore;
        preview.Ok = true;
        return (preview, files);
    }

    // the wallpapers in a backup: directly in wallpapers/, with a name that's safe and a picture's extension
    internal static List<ZipArchiveEntry> Walls(ZipArchive zip) =>
        zip.Entries.Where(e => e.FullName.StartsWith("wallpapers/", StringComparison.Ordinal)
            && e.FullName.Count(c => c == '/') == 1 && e.Name.Length > 0 && Names.Problem(e.Name) == null
            && Wallpapers.Kinds.Contains(Path.GetExtension(e.Name).ToLowerInvariant())).ToList();

    // a zip entry can lie about its size, so the copy stops at the limit whatever the entry says
    private static void CopyAtMost(Stream from, Stream to, long max)
    {
        var buffer = new byte[81920];
        long copied = 0;
        int read;
        while ((read = from.Read(buffer)) > 0)
        {
            // The count is checked before the write, so at most max bytes ever reach the target
            // stream. For example, with max 64 MB a 65 MB stream throws on the read that passes
            // the limit.
            if ((copied += read) > max) throw new InvalidDataException("entry larger than it says");
            to.Write(buffer, 0, read);
        }
    }

    private static int CountUrls(JsonElement e) => e.ValueKind switch
    {
        JsonValueKind.Object => (e.TryGetProperty("url", out var url) && url.ValueKind == JsonValueKind.String ? 1 : 0)
            + e.EnumerateObject().Sum(p => CountUrls(p.Value)),
        JsonValueKind.Array => e.EnumerateArray().Sum(x => CountUrls(x)),
        _ => 0
    };

    private static string Plural(int n, string what) => $"{n} {what}{(n == 1 ? "" : "s")}";

    public static BackupPreview Preview(string zipPath)
    {
        try { return Inspect(zipPath).Item1; }
        catch (Exception ex)
        {
            Log.Warn("backup: preview: " + ex.Message);
            return new BackupPreview { Ok = false, Error = "That file couldn't be read as a Bridge backup." };
        }
    }

    public static BackupResult Import(string zipPath)
    {
        try
        {
            var (preview, files) = Inspect(zipPath);
            if (!preview.Ok) return new BackupResult { Ok = false, Error = preview.Error };

            foreach (var (name, bytes) in files)
            {
                var target = Path.Combine(Paths.Root, name);
                Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                // The current file is kept as ".before-import", overwriting any earlier copy,
                // before it is replaced.
                if (File.Exists(target)) File.Copy(target, target + ".before-import", true);
                // The data goes to a temporary file first and is then moved over the target, so a
                // failed write leaves the old file whole.
                File.WriteAllBytes(target + ".tmp", bytes);
                File.Move(target + ".tmp", target, true);
            }

            // wallpapers already here are kept as they are
            using (var zip = ZipFile.OpenRead(zipPath))
                foreach (var entry in Walls(zip))
                {
                    Directory.CreateDirectory(Paths.WallpaperFolder);
                    var target = Path.Combine(Paths.WallpaperFolder, entry.Name);
                    // An existing file with the same name always wins, and names were already
                    // checked by Walls, so extraction stays inside the wallpaper folder.
                    if (!File.Exists(target)) entry.ExtractToFile(target);
                }

            using (var zip = ZipFile.OpenRead(zipPath))
            {
                ImportPackages(zip);
                var extensions = NamesIn(zip, "extensions.json", ExtensionId);
                // Extensions aren't installed here; they're saved for Pending to offer on the next
                // launch.
                if (extensions.Count > 0) AtomicFile.Write(ExtensionsWanted, new NamedFile { Items = extensions });
            }

            Log.Info("backup: imported (" + string.Join(", ", preview.Parts) + "; servers switched off)");
            return new BackupResult { Ok = true };
        }
        catch (Exception ex)
        {
            Log.Warn("backup: import: " + ex.Message);
            return new BackupResult { Ok = false, Error = "Couldn't restore it. Check that the file is a Bridge backup, then try again." };
        }
    }

    // "packages/<id>/<file>" split in two, or null if it isn't a package's data file a backup may carry
    internal static (string Id, string File)? PackageEntry(string fullName)
    {
        if (!fullName.StartsWith("packages/", StringComparison.Ordinal)) return null;
        var rest = fullName.Substring("packages/".Length);
        var slash = rest.IndexOf('/');
        // A slash at index 0, or none at all, means an empty id or no file part.
        if (slash <= 0) return null;
        var id = rest.Substring(0, slash);
        var file = rest.Substring(slash + 1);
        // PackageFile only allows settings.json, state.json, or one level below docs/ or more/
        // with a plain name, so no entry can climb out of the scratch folder.
        if (id.Length > 48 || id == "bridge" || !PackageId.IsMatch(id) || !PackageFile.IsMatch(file)) return null;
        return (id, file);
    }

    private static Dictionary<string, List<ZipArchiveEntry>> PackageEntries(ZipArchive zip)
    {
        var byId = new Dictionary<string, List<ZipArchiveEntry>>();
        foreach (var entry in zip.Entries)
        {
            if (PackageEntry(entry.FullName) is not { } parts) continue;
            if (!byId.TryGetValue(parts.Id, out var list)) byId[parts.Id] = list = new List<ZipArchiveEntry>();
            // At most 4096 entries are kept for each app, so a zip can't flood one app with files.
            if (list.Count < 4096) list.Add(entry);
        }
        return byId;
    }

    private static List<InstalledPackage> PackagesWithData() =>
        PackageList.All().Where(p => p.Usable && p.Id != "bridge" && p.Manifest.Kind != "bridge" && p.Manifest.Exe != null).ToList();

    // runs an app's own program with one of the data switches and waits for it, at most 30 seconds
    private static bool Hook(InstalledPackage p, params string[] args)
    {
        try
        {
            var start = new ProcessStartInfo(Path.Combine(p.Folder, p.Manifest.Exe)) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = p.Folder };
            foreach (var arg in args) start.ArgumentList.Add(arg);
            using var process = Process.Start(start);
            if (process is null) return false;
            // After 30 seconds the app is killed and counts as failed. A non-zero exit code also
            // counts as failed.
            if (!process.WaitForExit(30000))
            {
                try { process.Kill(); } catch (Exception ex) when (ex is InvalidOperationException or System.ComponentModel.Win32Exception) { }
                Log.Warn($"backup: {p.Id} took too long ({args[0]})");
                return false;
            }
            if (process.ExitCode != 0) Log.Warn($"backup: {p.Id} said {process.ExitCode} ({args[0]})");
            return process.ExitCode == 0;
        }
        catch (Exception ex) when (ex is System.ComponentModel.Win32Exception or InvalidOperationException or IOException)
        {
            Log.Warn("backup: " + p.Id + ": " + ex.Message);
            return false;
        }
    }

    private static string Scratch() => Directory.CreateTempSubdirectory("bridge-backup-").FullName;

    private static void Forget(string folder)
    {
        try { Directory.Delete(folder, true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    // each app that keeps data writes it to a folder of its own, and what fits the rules goes into the zip
    private static void ExportPackages(ZipArchive zip)
    {
        var scratch = Scratch();
        try
        {
            foreach (var p in PackagesWithData())
            {
                var folder = Path.Combine(scratch, p.Id);
                // An app that fails, times out, or writes no folder is skipped, and the backup
                // goes on without its data.
                if (!Hook(p, "--export-data", folder) || !Directory.Exists(folder)) continue;
                foreach (var file in Directory.EnumerateFiles(folder, "*.json", SearchOption.AllDirectories).Take(4096))
                {
                    var name = "packages/" + p.Id + "/" + Path.GetRelativePath(folder, file).Replace('\\', '/');
                    // Files outside the allowed names, or larger than MaxEntry, are silently left
                    // out of the zip.
                    if (PackageEntry(name).HasValue && new FileInfo(file).Length <= MaxEntry) zip.CreateEntryFromFile(file, name);
                }
            }
        }
        finally { Forget(scratch); }
    }

    // the data of each app that is installed here is unpacked to a folder and handed to that app
    private static void ImportPackages(ZipArchive zip)
    {
        var byId = PackageEntries(zip);
        if (byId.Count == 0) return;
        var packages = PackagesWithData();
        var scratch = Scratch();
        try
        {
            foreach (var (id, entries) in byId)
            {
                var package = packages.FirstOrDefault(p => p.Id == id);
                // Data for apps that aren't installed, or that have no exe, is ignored.
                if (package is null) continue;
                var folder = Path.Combine(scratch, id);
                foreach (var entry in entries)
                {
                    // The path is built from the part PackageEntry already checked, so the value
                    // is always there.
                    var target = Path.Combine(folder, PackageEntry(entry.FullName)!.Value.File.Replace('/', '\\'));
                    Directory.CreateDirectory(Path.GetDirectoryName(target)!);
                    using var from = entry.Open();
                    using var to = File.Create(target);
                    CopyAtMost(from, to, MaxEntry);
                }
                if (Hook(package, "--import-data", folder)) Log.Info("backup: " + id + " took its data back");
            }
        }
        finally { Forget(scratch); }
    }

    // Bridge itself, described as a package so the updater can check and fetch it like any other
    internal static InstalledPackage Self() =>
        new("bridge", "", Current(), "", new PackageManifest
        {
            Id = "bridge",
            Name = "Bridge",
            Kind = "app",
            Version = Current(),
            Kit = ">=2.0 <3",
            Publisher = new Publisher { Name = "Bridge", Key = "ed25519:a4adcc483c086621a24d4bc04e016cfbbbed94ad352b328081741d7bfcf6138d" },
            Updates = new Updates { Feed = KitInfo.Feed("bridge") }
        }, null);

    public static async Task<UpdateInfo> Check()
    {
        // Dev builds never call the updater, and they report the reason as an error.
        if (AppInfo.Dev) return new UpdateInfo { Available = false, Current = Current(), Error = DevUpdates };
        var state = await Updater.Check(Self());
        return new UpdateInfo
        {
            Available = state.Available,
            Current = Current(),
            Version = state.Version,
            Notes = state.Notes,
            Url = state.Available ? "website" : null,
            Error = state.Error
        };
    }

    private static string Current() => AppInfo.Version;

    public static async Task<BackupResult> Install()
    {
        if (AppInfo.Dev) return new BackupResult { Ok = false, Error = DevUpdates };
        try
        {
            var (installer, version, error) = await Updater.Fetch(Self(), null);
            if (installer == null)
                return new BackupResult { Ok = false, Error = error ?? "Couldn't download the update. Check your connection and try again." };

            var bridgeMode = BridgeMode.Active;
            // The flag is set before the installer starts and cleared again if it can't start, so
            // it never stays set without an installer running.
            if (bridgeMode) BridgeMode.Updating(true);
            try
            {
                Process.Start(new ProcessStartInfo(installer, InstallerArgs(bridgeMode)) { UseShellExecute = false });
            }
            catch
            {
                if (bridgeMode) BridgeMode.Updating(false);
                throw;
            }
            Log.Info("updates: installing " + version);
            return new BackupResult { Ok = true, Path = installer };
        }
        catch (Exception ex)
        {
            Log.Warn("updates: install: " + ex.Message);
            return new BackupResult { Ok = false, Error = "Couldn't start the update. Try again." };
        }
    }

    internal static string InstallerArgs(bool bridgeMode) =>
        "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART /RELAUNCH=" + (bridgeMode ? "bridge-mode" : "normal");
}
