using System.Runtime.InteropServices;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;
using Bridge.Kit.Storage;

namespace Bridge.Kit.Packages;

/// <summary>
/// The installed add-ons, as their installers record them under HKEY_CURRENT_USER\&lt;Root&gt;:
/// one subkey per add-on, named by its id, whose "Folder" value (a string) is the folder that
/// holds its bridge-package.json. For example
/// HKCU\Software\Bridge\Packages\bridge-notes, Folder = C:\Users\…\Programs\Bridge Notes.
/// </summary>
public static class PackageList
{
    const uint ChangeName = 0x1, ChangeLastSet = 0x4;

    [DllImport("advapi32.dll")]
    static extern int RegNotifyChangeKeyValue(SafeRegistryHandle key, bool watchSubtree, uint filter, SafeWaitHandle changed, bool asynchronous);

    /// <summary>The key under HKEY_CURRENT_USER; Program sets the dev one for dev builds.</summary>
    public static string Root { get; set; } = "Software\\Bridge\\Packages";

    /// <summary>Every recorded add-on with a folder, by id, each with its manifest or why it can't be used.</summary>
    public static IReadOnlyList<InstalledPackage> All()
    {
        using var root = Registry.CurrentUser.OpenSubKey(Root);
        if (root == null) return [];
        var found = new List<InstalledPackage>();
        foreach (var id in root.GetSubKeyNames().Order(StringComparer.Ordinal))
        {
            using var entry = root.OpenSubKey(id);
            if (entry?.GetValue("Folder") is not string { Length: > 0 } folder) continue;
            found.Add(Of(id, folder.TrimEnd('\\')));
        }
        return found;
    }

    /// <summary>The installed add-on with this id, or null.</summary>
    public static InstalledPackage? Find(string id) => All().FirstOrDefault(p => p.Id == id);

    static InstalledPackage Of(string id, string folder)
    {
        var path = Path.Combine(folder, "bridge-package.json");
        var (m, error) = Manifests.Read(path);
        if (m == null) return new(id, folder, "", path, null, error);
        var problem = m.Id != id ? $"its manifest names another id ({m.Id})" : Manifests.KitProblem(m);
        return new(id, folder, m.Version, path, m, problem);
    }

    /// <summary>
    /// Calls changed (on a background thread) whenever anything under Root changes, whichever
    /// process changed it, until the result is disposed.
    /// </summary>
    public static IDisposable Watch(Action changed)
    {
        var stop = new ManualResetEvent(false);
        var thread = new Thread(() => Listen(changed, stop)) { IsBackground = true, Name = "packages watch" };
        thread.Start();
        return new Stopper(stop);
    }

    static void Listen(Action changed, ManualResetEvent stop)
    {
        using var signal = new AutoResetEvent(false);
        while (!stop.WaitOne(0))
        {
            // Created when missing, so the first installer's key is seen too; opened again when
            // the key itself goes, which ends its notifications.
            using var key = Registry.CurrentUser.CreateSubKey(Root, false);
            while (RegNotifyChangeKeyValue(key.Handle, true, ChangeName | ChangeLastSet, signal.SafeWaitHandle, true) == 0)
            {
                if (WaitHandle.WaitAny([signal, stop]) == 1) return;
                try { changed(); }
                catch (Exception ex) { Log.Warn("packages: a change wasn't passed on: " + ex.Message); }
            }
            if (stop.WaitOne(1000)) return;
        }
    }

    sealed class Stopper(ManualResetEvent stop) : IDisposable
    {
        public void Dispose() => stop.Set();
    }
}
