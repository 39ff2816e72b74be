namespace Bridge.Host.Web.Shields;

/// <summary>What kind of resource a request is, for resource-type rules.</summary>
[Flags]
enum ReqType
{
    None = 0, Script = 1, Image = 2, Stylesheet = 4, Xhr = 8, Subdocument = 16,
    Media = 32, Font = 64, WebSocket = 128, Ping = 256, Other = 512, Document = 1024,
    /// <summary>
    /// All is 1023, the sum of Script through Other, so it excludes Document (1024).
    /// </summary>
    All = 1023,
}
