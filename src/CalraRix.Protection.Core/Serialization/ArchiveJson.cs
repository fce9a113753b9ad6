using System.Text.Json;
using System.Text.Json.Serialization;

namespace CalraRix.Protection.Core.Serialization;

/// <summary>
/// Canonical JSON serialization for archive documents and job columns. camelCase names,
/// enums as camelCase strings, null properties omitted. The same options apply everywhere a document crosses
/// the disk/database boundary.
/// </summary>
public static class ArchiveJson
{
    /// <summary>
    /// One shared instance is used because System.Text.Json caches metadata per options instance;
    /// changing any setting alters every document written afterwards.
    /// </summary>
    public static JsonSerializerOptions Options { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
        Converters = { new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, allowIntegerValues: true) }
    };

    public static byte[] SerializeToUtf8Bytes<T>(T value) => JsonSerializer.SerializeToUtf8Bytes(value, Options);

    public static string Serialize<T>(T value) => JsonSerializer.Serialize(value, Options);

    public static T Deserialize<T>(ReadOnlySpan<byte> utf8Json)
    {
        var value = JsonSerializer.Deserialize<T>(utf8Json, Options);
        // A JSON literal null gives null without an exception, and it is reported here as a
        // FormatException instead.
        return value is null
            ? throw new FormatException($"{typeof(T).Name} JSON deserialized to null.")
            : value;
    }

    public static T Deserialize<T>(string json)
    {
        var value = JsonSerializer.Deserialize<T>(json, Options);
        return value is null
            ? throw new FormatException($"{typeof(T).Name} JSON deserialized to null.")
            : value;
    }
}
