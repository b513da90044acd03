/*
 * Defines immutable message records for setting up a support session and exchanging data in it,
 * plus a channel envelope that carries any serializable value as a JSON element.
 */
using System.Net.Http;
using System.Net.WebSockets;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace Hive.Core;

/// <summary>
/// Optional parameters default to StreamProtocol 0 and every permission flag false, so a sender
/// that omits them leaves files, clipboard and monitors switched off.
/// </summary>
public sealed record SupportAccept(string SessionId, string PublicKey, bool AllowControl, int StreamProtocol = 0, bool AllowFiles = false, bool AllowClipboard = false, bool AllowMonitors = false);
/// <summary>
/// Repeats the accept fields and adds ExpiresAt.
/// </summary>
public sealed record SupportReady(string SessionId, string PublicKey, bool AllowControl, DateTimeOffset ExpiresAt, int StreamProtocol = 0, bool AllowFiles = false, bool AllowClipboard = false, bool AllowMonitors = false);
public sealed record SupportPacket(string SessionId, string Data);
public sealed record SupportDataPacket(string SessionId, string Channel, string Data);
public sealed record SessionChannelMessage(string Channel, string Kind, JsonElement Payload)
{
    /// <summary>
    /// Serializes the value right away with the same Json.Options that Read uses, so a Create and
    /// Read pair with the same type round-trips consistently.
    /// </summary>
    public static SessionChannelMessage Create<T>(string channel, string kind, T value)
        => new(channel, kind, JsonSerializer.SerializeToElement(value, Json.Options));

    /// <summary>
    /// Throws InvalidDataException when the payload is missing or deserializes to null, such as a
    /// JSON null, so callers never receive null for reference types.
    /// </summary>
    public T Read<T>()
        => Payload.ValueKind == JsonValueKind.Undefined ? throw new InvalidDataException("Missing session data.")
            : JsonSerializer.Deserialize<T>(Payload, Json.Options) ?? throw new InvalidDataException("Missing session data.");
}
/// <summary>
/// Nothing here checks the values, so Index, Width and Height reach consumers exactly as sent.
/// </summary>
public sealed record RemoteMonitor(int Index, string Name, int Width, int Height, bool Primary);
