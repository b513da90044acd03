/*
 * Record with no defaults; AllowedIPs is an array, so record equality compares it by reference.
 */
namespace Hive.Core;

public sealed record VpnDescriptor(
    string TunnelName,
    string Address,
    string PeerPublicKey,
    string Endpoint,
    string[] AllowedIPs,
    string OverlaySubnet,
    string LanSubnet,
    bool Gateway);
