using System.Text.Json.Serialization;

namespace Bridge.Host.Contracts;

public sealed class FilePath
{
    [JsonPropertyName("path")] public string Path { get; set; } = "";
}

public sealed class FilePlace
{
}

public sealed class FileDrive
{
}

public sealed class FileThumb
{
}

public sealed class FileItem
{
}
