/*
 * Round-trips a device with its gateway settings through a WireMessage. Read must throw
 * InvalidDataException when the payload is absent or null.
 */
using System.Text.Json;
using Hive.Core;

namespace Hive.Core.Tests;

public class WireMessageTests
{
    /// <summary>
    /// HiveTransportProtocolTests reuses this device as its payload.
    /// </summary>
    internal static readonly DeviceInfo Device = new("gw-1", "Line 3", DeviceRole.Gateway, true, DateTimeOffset.UnixEpoch,
        new GatewaySettings(DiscoveryProfile.MitsubishiSlmp, "192.168.1.0/24", "192.168.1.10", "eth0", 5007, 1), 2);

    [Fact]
    public void DeviceTravelsWithItsGatewaySettings()
    {
        var message = WireMessage.Create("device", Device, "r1");
        var text = JsonSerializer.Serialize(message, Json.Options);
        // Enums are written as their names, under camel-case property names.
        Assert.Contains("\"profile\":\"MitsubishiSlmp\"", text);
        Assert.Contains("\"role\":\"Gateway\"", text);
        Assert.Equal(Device, JsonSerializer.Deserialize<WireMessage>(text, Json.Options)!.Read<DeviceInfo>());
    }

    [Fact]
    public void MissingOrNullPayloadThrows()
    {
        Assert.Throws<InvalidDataException>(() => new WireMessage("device").Read<DeviceInfo>());
        Assert.Throws<InvalidDataException>(() => JsonSerializer.Deserialize<WireMessage>("{\"type\":\"device\",\"payload\":null}", Json.Options)!.Read<DeviceInfo>());
    }
}
