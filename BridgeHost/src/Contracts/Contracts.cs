/*
 * Defines plain data classes exchanged as JSON, each property tied to a fixed camel-case key
 * through JsonPropertyName so the C# names can change without changing the wire format. The
 * classes hold no behavior; System.Text.Json fills them from messages or writes them out. String
 * and list properties start as empty values, so a message that omits those keys yields empty
 * strings and empty lists rather than null. Properties typed as nullable start as null and stay
 * null when their key is absent.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts
{
    /// <summary>
    /// Action is free text, and no set of allowed values is enforced here, so any string
    /// deserializes.
    /// </summary>
    public sealed class MediaControl { [JsonPropertyName("action")] public string Action { get; set; } = ""; }
    public sealed class WifiNetwork { [JsonPropertyName("ssid")] public string Ssid { get; set; } = ""; [JsonPropertyName("bars")] public int Bars { get; set; } [JsonPropertyName("secured")] public bool Secured { get; set; } }
    /// <summary>
    /// Available and On are separate flags, so a message can carry Available true with On false.
    /// Devices stays an empty list when the key is missing.
    /// </summary>
    public sealed class BtState { [JsonPropertyName("available")] public bool Available { get; set; } [JsonPropertyName("on")] public bool On { get; set; } [JsonPropertyName("devices")] public List<BtDevice> Devices { get; set; } = new(); }
    public sealed class NotificationsState { [JsonPropertyName("access")] public string Access { get; set; } = ""; [JsonPropertyName("items")] public List<NotificationItem> Items { get; set; } = new(); }
    /// <summary>
    /// CPU, memory and disk figures are plain doubles that default to zero. CpuTemp and the GPU
    /// fields are nullable, so a missing reading arrives as null instead of a zero that could pass
    /// for a real value.
    /// </summary>
    public sealed class SystemState { [JsonPropertyName("cpu")] public double Cpu { get; set; } [JsonPropertyName("cpuName")] public string CpuName { get; set; } = ""; [JsonPropertyName("cpuTemp")] public double? CpuTemp { get; set; } [JsonPropertyName("gpu")] public double? Gpu { get; set; } [JsonPropertyName("gpuName")] public string? GpuName { get; set; } [JsonPropertyName("gpuTemp")] public double? GpuTemp { get; set; } [JsonPropertyName("memUsed")] public double MemUsed { get; set; } [JsonPropertyName("memTotal")] public double MemTotal { get; set; } [JsonPropertyName("disk")] public string Disk { get; set; } = ""; [JsonPropertyName("diskFree")] public double DiskFree { get; set; } [JsonPropertyName("diskTotal")] public double DiskTotal { get; set; } }

    // Browser - tab state events (host->panel) and commands (panel->host)
    public sealed class PageState
    {
        [JsonPropertyName("id")] public string Id { get; set; } = "";
        [JsonPropertyName("url")] public string Url { get; set; } = "";
        [JsonPropertyName("title")] public string Title { get; set; } = "";
        /// <summary>
        /// Favicon, Blank and Muted are nullable, so a reader can tell an omitted value from an
        /// explicit false or empty one.
        /// </summary>
        [JsonPropertyName("favicon")] public string? Favicon { get; set; }
        [JsonPropertyName("loading")] public bool Loading { get; set; }
        [JsonPropertyName("painted")] public bool Painted { get; set; }
        [JsonPropertyName("canGoBack")] public bool CanGoBack { get; set; }
        [JsonPropertyName("canGoForward")] public bool CanGoForward { get; set; }
        [JsonPropertyName("secure")] public bool Secure { get; set; }
        /// <summary>
        /// Error is null unless a message includes an error object.
        /// </summary>
        [JsonPropertyName("error")] public PageError? Error { get; set; }
        [JsonPropertyName("blank")] public bool? Blank { get; set; }
        [JsonPropertyName("muted")] public bool? Muted { get; set; }
    }
    /// <summary>
    /// Ctrl, Shift and Alt default to false when a message leaves them out, so a bare key arrives
    /// as unmodified.
    /// </summary>
    public sealed class PageKey { [JsonPropertyName("id")] public string Id { get; set; } = ""; [JsonPropertyName("key")] public string Key { get; set; } = ""; [JsonPropertyName("ctrl")] public bool Ctrl { get; set; } [JsonPropertyName("shift")] public bool Shift { get; set; } [JsonPropertyName("alt")] public bool Alt { get; set; } }
    public sealed class DnsSet { [JsonPropertyName("on")] public bool On { get; set; } }
    /// <summary>
    /// Ids, Since and All are three optional selectors, each null when absent. Nothing here
    /// requires exactly one to be set. Since is kept as a string, so the reader decides how to
    /// parse it.
    /// </summary>
    public sealed class HistoryDelete { [JsonPropertyName("ids")] public List<string>? Ids { get; set; } [JsonPropertyName("since")] public string? Since { get; set; } [JsonPropertyName("all")] public bool? All { get; set; } }
    public sealed class SiteInfo { [JsonPropertyName("id")] public string Id { get; set; } = ""; [JsonPropertyName("host")] public string Host { get; set; } = ""; [JsonPropertyName("secure")] public bool Secure { get; set; } [JsonPropertyName("permissions")] public List<Permission> Permissions { get; set; } = new(); [JsonPropertyName("cookies")] public int Cookies { get; set; } [JsonPropertyName("zoom")] public double Zoom { get; set; } }
    public sealed class BookmarkList { [JsonPropertyName("items")] public List<Bookmark> Items { get; set; } = new(); }
    public sealed class PageEntries { [JsonPropertyName("entries")] public List<PageEntry> Entries { get; set; } = new(); }
    /// <summary>
    /// Only Id, Kind, Host and Ask are non-nullable. The four nullable fields read as null when
    /// their keys are absent.
    /// </summary>
    public sealed class PageAsk { [JsonPropertyName("id")] public string Id { get; set; } = ""; [JsonPropertyName("kind")] public string Kind { get; set; } = ""; [JsonPropertyName("host")] public string Host { get; set; } = ""; [JsonPropertyName("ask")] public int Ask { get; set; } [JsonPropertyName("top")] public string? Top { get; set; } [JsonPropertyName("app")] public string? App { get; set; } [JsonPropertyName("permission")] public string? Permission { get; set; } [JsonPropertyName("challenge")] public string? Challenge { get; set; } }
    public sealed class DownloadList { [JsonPropertyName("items")] public List<Download> Items { get; set; } = new(); }
    /// <summary>
    /// The flags are plain bools, so an omitted flag reads as false. Blocked and SavedMs are
    /// integer counters that default to zero.
    /// </summary>
    public sealed class ShieldsState { [JsonPropertyName("id")] public string Id { get; set; } = ""; [JsonPropertyName("host")] public string Host { get; set; } = ""; [JsonPropertyName("site")] public bool Site { get; set; } [JsonPropertyName("ads")] public bool Ads { get; set; } [JsonPropertyName("https")] public bool Https { get; set; } [JsonPropertyName("fingerprint")] public bool Fingerprint { get; set; } [JsonPropertyName("blocked")] public int Blocked { get; set; } [JsonPropertyName("savedMs")] public int SavedMs { get; set; } [JsonPropertyName("ready")] public bool Ready { get; set; } }
    /// <summary>
    /// Every flag is nullable, unlike in ShieldsState, so a reader can tell an omitted flag from an
    /// explicit false.
    /// </summary>
    public sealed class ShieldsSet { [JsonPropertyName("id")] public string Id { get; set; } = ""; [JsonPropertyName("site")] public bool? Site { get; set; } [JsonPropertyName("ads")] public bool? Ads { get; set; } [JsonPropertyName("https")] public bool? Https { get; set; } [JsonPropertyName("fingerprint")] public bool? Fingerprint { get; set; } [JsonPropertyName("clear")] public bool? Clear { get; set; } }
    public sealed class ExtList { [JsonPropertyName("items")] public List<Extension> Items { get; set; } = new(); }
    /// <summary>
    /// Enabled, Pinned and Remove are nullable for the same reason, and a message may carry any mix
    /// of them.
    /// </summary>
    public sealed class ExtSet { [JsonPropertyName("id")] public string Id { get; set; } = ""; [JsonPropertyName("enabled")] public bool? Enabled { get; set; } [JsonPropertyName("pinned")] public bool? Pinned { get; set; } [JsonPropertyName("remove")] public bool? Remove { get; set; } }
}
