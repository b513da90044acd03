/*
 * Immutable records for an approval exchange: a ticket with codes, optional expiry, URL and poll
 * interval, poll messages, and an approve-or-deny decision by user code.
 */
namespace Hive.Core;

public sealed record ApprovalTicket(
    string DeviceCode,
    string UserCode,
    DateTimeOffset? ExpiresAt,
    string ApprovalUrl,
    int PollIntervalSeconds = 5);

public sealed record ApprovalPollRequest(string DeviceCode);

/// <summary>
/// Enrollment defaults to null, so a response can carry a status alone.
/// </summary>
public sealed record ApprovalPollResponse(string Status, EnrollResponse? Enrollment = null);

public sealed record EnrollResponse;

public sealed record ApprovalDecision(string UserCode, bool Approve);
