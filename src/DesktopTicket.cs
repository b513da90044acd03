/*
 * Pairs a session ID and ticket with the target peer ID and a consent expiry time.
 */
namespace Hive.Core;

public sealed record DesktopTicket(string SessionId, string Ticket, string TargetPeerId, DateTimeOffset ConsentExpiresAt);
