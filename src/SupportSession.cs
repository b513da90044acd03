/*
 * Record whose trailing protocol and flag parameters match SupportRequest's, with the same
 * defaults.
 */
namespace Hive.Core;

/// <summary>
/// ConsentExpiresAt is nullable and defaults to null, unlike the required ExpiresAt.
/// </summary>
public sealed record SupportSession(
    string Id,
    string GatewayId,
    string TechnicianId,
    string TechnicianName,
    string ViewerPublicKey,
    bool RequestedControl,
    DateTimeOffset ExpiresAt,
    DateTimeOffset? ConsentExpiresAt = null,
    int StreamProtocol = 0,
    bool RequestFiles = false,
    bool RequestClipboard = false,
    bool RequestMonitors = false);
