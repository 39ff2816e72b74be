namespace Bridge.Kit.Ipc;

/// <summary>An error whose message is for the user as it is: the page shows it without a prefix (code -32000).</summary>
public sealed class Plain(string message) : Exception(message);
