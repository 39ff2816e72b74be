using System.Text.Json;

namespace Bridge.Kit.Ipc;

/// <summary>An add-on's back end as AppHost serves it to Bridge: calls in, notices out.</summary>
public interface IBackEnd
{
    /// <summary>A notice for the add-on's pages: its method and its params.</summary>
    event Action<string, object?>? Notify;

    /// <summary>Answers one call; a <see cref="Plain"/> error goes back with its message as it is.</summary>
    Task<object?> Call(string method, JsonElement? param);
}
