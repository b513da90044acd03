/*
 * Immutable value holding a session's connection, expiry time, three permission flags and
 * technician name.
 */
namespace Hive.Core;

public sealed record DesktopLease(string SessionId, string ConnectionId, DateTimeOffset ExpiresAt, bool AllowControl, bool AllowFiles, bool AllowClipboard, string TechnicianName);
