/*
 * Round-trips a channel message carrying the shared test device through JSON, expecting a
 * lowercase "channel" property. It also checks that Read throws InvalidDataException for an absent
 * or explicitly null payload.
 */
using System.Text.Json;
using Hive.Core;

namespace Hive.Core.Tests;

public class HiveTransportProtocolTests
{
    [Fact]
    public void ChannelMessageCarriesADevice()
    {
        var text = JsonSerializer.Serialize(SessionChannelMessage.Create("control", "device", WireMessageTests.Device), Json.Options);
        Assert.Contains("\"channel\":\"control\"", text);
        Assert.Equal(WireMessageTests.Device, JsonSerializer.Deserialize<SessionChannelMessage>(text, Json.Options)!.Read<DeviceInfo>());
    }

    [Fact]
    public void MissingOrNullPayloadThrows()
    {
        foreach (var text in new[] { "{\"channel\":\"c\",\"kind\":\"k\"}", "{\"channel\":\"c\",\"kind\":\"k\",\"payload\":null}" })
            Assert.Throws<InvalidDataException>(() => JsonSerializer.Deserialize<SessionChannelMessage>(text, Json.Options)!.Read<DeviceInfo>());
    }
}
