/*
 * Shared JSON settings plus a message envelope whose typed payload is stored as a JsonElement and
 * read back with the same options.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hive.Core;

public static class Json
{
    /// <summary>
    /// Web defaults give camelCase names and case-insensitive reads, enums travel as names, and
    /// nesting deeper than 24 levels makes serialization throw.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new(JsonSerializerDefaults.Web)
    {
        Converters = { new JsonStringEnumConverter() },
        MaxDepth = 24
    };
}

public sealed record WireMessage(string Type, string? RequestId = null, JsonElement? Payload = null)
{
    public static WireMessage Create<T>(string type, T payload, string? requestId = null) =>
        new(type, requestId, JsonSerializer.SerializeToElement(payload, Json.Options));

    public T Read<T>()
    {
        if (Payload is not { } p) throw new InvalidDataException("Message payload is missing.");
        // A JSON null payload deserializes to null for reference types and is reported as missing
        // as well.
        return JsonSerializer.Deserialize<T>(p, Json.Options) ?? throw new InvalidDataException("Message payload is missing.");
    }
}
