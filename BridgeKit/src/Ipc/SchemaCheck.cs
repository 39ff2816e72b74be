using System.Reflection;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Bridge.Kit.Ipc;

/// <summary>
/// The calls a page may make, read from a schema embedded in the program:
/// <c>{"methods": {"settings.set": {"key": "string", "json": "string"}, …}}</c>, each method with the
/// JSON type (string, number, boolean, array, object) of the params' fields it reads. Rpc refuses a
/// page's call to a method the schema doesn't list, and params whose listed fields carry another type
/// (null and unlisted fields pass). Without a schema nothing is checked.
/// </summary>
public static class SchemaCheck
{
    static Dictionary<string, Dictionary<string, string>>? _methods;

    sealed record Schema([property: JsonPropertyName("methods")] Dictionary<string, Dictionary<string, string>> Methods);

    /// <summary>Adds the methods of a schema embedded in an assembly to those already added.</summary>
    public static void Add(Assembly assembly, string resourceName)
    {
        using var stream = assembly.GetManifestResourceStream(resourceName)
                           ?? throw new InvalidOperationException(resourceName + " isn't embedded in " + assembly.GetName().Name);
        var schema = JsonSerializer.Deserialize<Schema>(stream) ?? throw new InvalidOperationException(resourceName + " is empty");
        var methods = new Dictionary<string, Dictionary<string, string>>(_methods ?? new());
        foreach (var (method, fields) in schema.Methods) methods[method] = new(fields, StringComparer.OrdinalIgnoreCase);
        _methods = methods;
    }

    /// <summary>Forgets every schema (for tests).</summary>
    internal static void Clear() => _methods = null;

    /// <summary>Null when the call may be made, else the error code and message that refuse it.</summary>
    internal static (int Code, string Message)? Check(string method, JsonElement? param)
    {
        if (_methods is not { } methods) return null;
        if (!methods.TryGetValue(method, out var fields)) return (-32601, "Unknown method " + method + ".");
        if (fields.Count == 0 || param is not { } p) return null;
        if (p.ValueKind != JsonValueKind.Object) return (-32602, method + " takes an object.");
        foreach (var field in p.EnumerateObject())
            if (fields.TryGetValue(field.Name, out var type) && field.Value.ValueKind != JsonValueKind.Null && TypeOf(field.Value) != type)
                return (-32602, $"{method}: {field.Name} isn't a {type}.");
        return null;
    }

    static string TypeOf(JsonElement value) => value.ValueKind switch
    {
        JsonValueKind.String => "string",
        JsonValueKind.Number => "number",
        JsonValueKind.True or JsonValueKind.False => "boolean",
        JsonValueKind.Array => "array",
        _ => "object",
    };
}
