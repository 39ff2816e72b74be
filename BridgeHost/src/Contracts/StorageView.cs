/*
 * Pairs DriveUse and FolderUse lists under drives and folders, both starting empty instead of
 * null.
 */
using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class StorageView
{
    [JsonPropertyName("drives")]
    public List<DriveUse> Drives { get; set; } = [];

    [JsonPropertyName("folders")]
    public List<FolderUse> Folders { get; set; } = [];
}
