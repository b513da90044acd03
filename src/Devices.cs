namespace Hive.Core;

/// <summary>
/// SiteIndex and the gateway settings travel with each device record.
/// </summary>
public sealed record DeviceInfo(
    string Id,
    string Name,
    DeviceRole Role,
    bool Online,
    DateTimeOffset LastSeen,
    GatewaySettings Gateway,
    int SiteIndex);

/// <summary>
/// Port zero and an empty Mac are the defaults when a controller reports neither.
/// </summary>
public sealed record PlcDevice(
    string Id,
    string Address,
    string Name,
    string Vendor,
    string Model,
    string Protocol,
    string Mac = "",
    string Confidence = "Identified",
    int Port = 0);
