using Bridge.Host.Contracts;
using Bridge.Kit.Storage;

namespace Bridge.Host.Web;

/// <summary>The bookmarks, kept whole in bookmarks.json in Bridge's data folder, the file a backup carries.</summary>
internal sealed class Bookmarks
{
    static string File => Path.Combine(Paths.Root, "bookmarks.json");

    BookmarkList _list = AtomicFile.Read<BookmarkList>(File);

    public BookmarkList Get() => new() { Items = [.. _list.Items] };

    /// <summary>The shell's list replaces the kept one; a list without items empties it.</summary>
    public void Set(BookmarkList list)
    {
        _list = new BookmarkList { Items = list.Items ?? [] };
        AtomicFile.Write(File, _list);
    }
}
