namespace Hive.Core;

/// <summary>
/// Gateway is the site PC that hosts a desktop session; Technician is the viewer.
/// </summary>
public enum DeviceRole { Gateway, Technician }

/// <summary>
/// The site gateway's PLC network: discovery profile, subnet, the adapter and its address, and the
/// SLMP port and Modbus unit that discovery probes use.
/// </summary>
public sealed record GatewaySettings(
    DiscoveryProfile Profile,
    string Subnet,
    string LocalAddress,
    string AdapterId,
    int SlmpPort,
    byte ModbusUnit);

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
