/*
 * Defines the wire name of each message this host handles as a string constant, in a sealed class
 * that extends Kit.Ipc.Methods and can't be instantiated. Each value is an area, a dot and a
 * camelCase word. Each constant's name is those two parts joined in PascalCase, so
 * "page.menuChoose" is PageMenuChoose. The value, not the constant's name, is what is sent, so
 * renaming a constant is harmless but changing a value is not.
 */
namespace Bridge.Host;

/// <summary>
/// The methods this host answers, and the only spellings the page and the
/// host share.
/// </summary>
public sealed class Methods : Kit.Ipc.Methods
{
    // Display
    public const string DisplaySet = "display.set";

    // Power
    public const string PowerRun = "power.run";

    // Player control
    public const string MediaState = "media.state";
    public const string MediaGet = "media.get";
    public const string MediaControl = "media.control";

    // Pages
    public const string PageOpen = "page.open";
    /// <summary>
    /// Because these are const, each value is copied into every referencing assembly at build time.
    /// Changing a value therefore means rebuilding everything that uses it, not only this host.
    /// </summary>
    public const string PageLayout = "page.layout";
    public const string PageGo = "page.go";
    public const string PageClose = "page.close";
    public const string PageFocus = "page.focus";
    public const string PageState = "page.state";
    public const string PageKey = "page.key";
    public const string PageNew = "page.new";
    public const string HistoryGet = "history.get";
    public const string HistoryDelete = "history.delete";
    public const string PageInfo = "page.info";
    public const string PageSite = "page.site";
    public const string BookmarksGet = "bookmarks.get";
    public const string BookmarksSet = "bookmarks.set";
    public const string PageMenu = "page.menu";
    /// <summary>
    /// The capital C is part of the name. A sender that spells it "page.menuchoose" sends a
    /// different string.
    /// </summary>
    public const string PageMenuChoose = "page.menuChoose";
    public const string PageFind = "page.find";
    public const string PageFound = "page.found";
    public const string PageEntries = "page.entries";
    public const string PageAsk = "page.ask";
    public const string PageAnswer = "page.answer";
    public const string PagePopup = "page.popup";
    public const string PageAllowPopups = "page.allowPopups";
    public const string DownloadsGet = "downloads.get";
    public const string DownloadsChanged = "downloads.changed";
    public const string DownloadsAct = "downloads.act";
    public const string PageMute = "page.mute";
    public const string PageFocused = "page.focused";
    public const string ShieldsGet = "shields.get";
    public const string ShieldsSet = "shields.set";
    public const string ShieldsBlocked = "shields.blocked";
    public const string ExtList = "ext.list";
    public const string ExtAdd = "ext.add";
    public const string ExtSet = "ext.set";
    public const string ExtPopup = "ext.popup";
    public const string BridgeInfo = "bridge.info";
    /// <summary>
    /// Answered by Looks.Info. It reports whether the themes package is installed, the current
    /// theme and keep-layout flag, and the whole seconds left in ThemeRecovery's answer window,
    /// never below 0. It also lists themes and apps, and both lists are empty when the package
    /// isn't installed.
    /// </summary>
    public const string ThemesInfo = "themes.info";
    public const string ThemesApply = "themes.apply";
    public const string ThemesAnswer = "themes.answer";
    public const string ThemesKeepLayout = "themes.keepLayout";
    public const string ThemesFollow = "themes.follow";
    public const string ThemesChanged = "themes.changed";
    public const string LogsTail = "logs.tail";
    public const string LogsShow = "logs.show";

    // Wallpaper
    public const string WallpaperList = "wallpaper.list";
    public const string WallpaperSet = "wallpaper.set";
    public const string WallpaperRemove = "wallpaper.remove";
    public const string WallpaperListFor = "wallpaper.listFor";
    public const string WallpaperSetFor = "wallpaper.setFor";
    public const string WallpaperOpenFolder = "wallpaper.openFolder";
    public const string WallpaperDrift = "wallpaper.drift";
    public const string WallpaperChanged = "wallpaper.changed";

    // Screensaver
    public const string ScreensaverStart = "screensaver.start";
    /// <summary>
    /// This sits under the Screensaver heading although its prefix is displays. From here down, the
    /// names carry no headings at all.
    /// </summary>
    public const string DisplaysGet = "displays.get";

    public const string SearchSuggest = "search.suggest";

    public const string StartscreenLeave = "startscreen.leave";

    public const string TabsShare = "tabs.share";

    public const string TabsShared = "tabs.shared";

    public const string DisplaysOutputs = "displays.outputs";

    public const string DisplaysOnly = "displays.only";

    public const string DisplaysKeep = "displays.keep";

    public const string DisplaysAsk = "displays.ask";

    /// <summary>
    /// "pages." with an s is a separate prefix from "page.". It is used only by this pair.
    /// </summary>
    public const string PagesClaim = "pages.claim";

    public const string PagesClaimed = "pages.claimed";

    public const string PageMoved = "page.moved";

    public const string StartscreenShowing = "startscreen.showing";

    public const string HomeSearch = "home.search";

    public const string DockShow = "dock.show";

    /// <summary>
    /// Not the same name as DisplaySet: "displays.set" and "display.set" differ by one letter, and
    /// each is its own message.
    /// </summary>
    public const string DisplaysSet = "displays.set";

    public const string BrowserClear = "browser.clear";

    public const string BackupExport = "backup.export";

    public const string BackupPreview = "backup.preview";

    public const string BackupImport = "backup.import";

    public const string BackupPending = "backup.pending";

    public const string BackupReset = "backup.reset";

    public const string UpdatesCheck = "updates.check";
    public const string UpdatesInstall = "updates.install";

    public const string PackagesList = "packages.list";
    public const string PackagesChanged = "packages.changed";
    public const string PackagesLayout = "packages.layout";

    public const string PackagesState = "packages.state";
    public const string PackagesRetry = "packages.retry";

    public const string PackagesReady = "packages.ready";

    public const string PackagesOpened = "packages.opened";

    public const string PackagesTools = "packages.tools";
    public const string PackagesTool = "packages.tool";

    /// <summary>
    /// Three different names involve search: "packages.search", "search.suggest" and "home.search".
    /// Each is a distinct string.
    /// </summary>
    public const string PackagesSearch = "packages.search";
    public const string PackagesResults = "packages.results";
    public const string PackagesSearchOpen = "packages.searchOpen";
    public const string PackagesSettings = "packages.settings";
    public const string PackagesSetSetting = "packages.setSetting";

    public const string PackagesAction = "packages.action";
    public const string PackagesPower = "packages.power";

    public const string PackagesShow = "packages.show";
    public const string PackagesAccept = "packages.accept";

    public const string PackagesCheckUpdates = "packages.checkUpdates";
    public const string PackagesUpdate = "packages.update";
    public const string PackagesRemove = "packages.remove";

    public const string PackagesEmbed = "packages.embed";
    public const string PackagesOverlay = "packages.overlay";
    public const string PackagesSized = "packages.sized";
    public const string PackagesPlace = "packages.place";

    public const string TabsSound = "tabs.sound";
    public const string TabsSetSound = "tabs.setSound";
    public const string OsSettings = "os.settings";
    /// <summary>
    /// The private constructor, together with sealed, means the type is never created or extended
    /// further, so its constants are only reached through the type name.
    /// </summary>
    private Methods() { }
}
