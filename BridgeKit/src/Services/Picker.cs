using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Bridge.Kit.Services;

/// <summary>Windows' file and folder dialog (the Common Item Dialog), owned by a window.</summary>
public static class Picker
{
    [ComImport, Guid("DC1C5A9C-E88A-4dde-A5A1-60F82A20AEF7"), ClassInterface(ClassInterfaceType.None)]
    class FileOpenDialog;

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct FilterSpec { public string Name, Spec; }

    // IFileOpenDialog with the methods of IModalWindow and IFileDialog before its own, in their order.
    [ComImport, Guid("d57c7288-d4ad-4768-be02-9d969532d960"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IFileOpenDialog
    {
        [PreserveSig] int Show(nint owner);
        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] specs);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int where);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
        void Close(int hr);
        void SetClientGuid(in Guid guid);
        void ClearClientData();
        void SetFilter(nint filter);
        void GetResults(out IShellItemArray items);
        void GetSelectedItems(out IShellItemArray items);
    }

    [ComImport, Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItem
    {
        void BindToHandler(nint context, in Guid handler, in Guid iid, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, [MarshalAs(UnmanagedType.LPWStr)] out string name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }

    [ComImport, Guid("b63ea76d-1f85-456f-a19c-48159efa858b"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    interface IShellItemArray
    {
        void BindToHandler(nint context, in Guid handler, in Guid iid, out nint result);
        void GetPropertyStore(int flags, in Guid iid, out nint store);
        void GetPropertyDescriptionList(nint key, in Guid iid, out nint list);
        void GetAttributes(int how, uint mask, out uint attributes);
        void GetCount(out uint count);
        void GetItemAt(uint index, out IShellItem item);
        void EnumItems(out nint items);
    }

    const uint PickFolders = 0x20, ForceFileSystem = 0x40, AllowMultiSelect = 0x200;   // FOS_*
    const uint FileSystemPath = 0x80058000;                                             // SIGDN_FILESYSPATH
    const int Cancelled = unchecked((int)0x800704C7);                                   // HRESULT of ERROR_CANCELLED

    /// <summary>Shows the dialog over the owner window; the chosen paths, or none when the user cancelled.</summary>
    public static async Task<object> Pick(nint owner, PickAsk ask)
    {
        await Task.Yield();            // the dialog runs its own message loop: shown once the page's message has been handled
        var dialog = (IFileOpenDialog)new FileOpenDialog();
        try
        {
            dialog.GetOptions(out var options);
            options |= ForceFileSystem | (ask.Folder ? PickFolders : 0) | (ask.Multiple ? AllowMultiSelect : 0);
            dialog.SetOptions(options);
            if (ask.Title is { Length: > 0 } title) dialog.SetTitle(title);
            if (!ask.Folder && ask.Filters is { Count: > 0 } filters)
                dialog.SetFileTypes((uint)filters.Count, filters.Select(f => new FilterSpec { Name = f.Key, Spec = f.Value }).ToArray());
            var hr = dialog.Show(owner);
            var paths = new List<string>();
            if (hr == Cancelled) return paths;
            Marshal.ThrowExceptionForHR(hr);
            if (!ask.Multiple)
            {
                dialog.GetResult(out var one);
                one.GetDisplayName(FileSystemPath, out var path);
                paths.Add(path);
                return paths;
            }
            dialog.GetResults(out var items);
            items.GetCount(out var count);
            for (uint i = 0; i < count; i++)
            {
                items.GetItemAt(i, out var item);
                item.GetDisplayName(FileSystemPath, out var path);
                paths.Add(path);
            }
            return paths;
        }
        finally { Marshal.ReleaseComObject(dialog); }
    }
}

/// <summary>What dialog.pick asks for: a folder or files, one or many, with a title and the file types offered.</summary>
public class PickAsk
{
    [JsonPropertyName("folder")] public bool Folder { get; set; }
    [JsonPropertyName("multiple")] public bool Multiple { get; set; }
    [JsonPropertyName("title")] public string? Title { get; set; }
    /// <summary>The file types offered, by name, each with its patterns: {"Pictures": "*.jpg;*.png"}.</summary>
    [JsonPropertyName("filters")] public Dictionary<string, string>? Filters { get; set; }
}
