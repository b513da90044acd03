/*
 * Identifies a peer by device ID, peer ID, name and DeviceRole, compared by value.
 */
namespace Hive.Core;

public sealed record DesktopPeer(string DeviceId, string PeerId, string Name, DeviceRole Role);
