/*
 * Record whose first three fields are required; stream protocol defaults to 0 and the three extra
 * request flags to false.
 */
namespace Hive.Core;

public sealed record SupportRequest(
    string GatewayId,
    string PublicKey,
    bool RequestControl,
    int StreamProtocol = 0,
    bool RequestFiles = false,
    bool RequestClipboard = false,
    bool RequestMonitors = false);
