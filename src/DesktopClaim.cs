/*
 * Bundles a ticket with viewer, host and connection identifiers as one immutable value.
 */
namespace Hive.Core;

public sealed record DesktopClaim(string Ticket, string ViewerPeerId, string HostPeerId, string ConnectionId);
