/*
 * Record pairing a list of devices and string notes with a completion timestamp.
 */
namespace Hive.Core;

public sealed record DiscoveryReport(
    List<PlcDevice> Devices,
    List<string> Notes,
    DateTimeOffset CompletedAt);
