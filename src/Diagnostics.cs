/*
 * Records carrying a diagnostic request, each check's name, state and detail, and the finished
 * report.
 */
namespace Hive.Core;

public sealed record DiagnosticRequest(string? PlcAddress = null, int Port = 102);

public sealed record DiagnosticCheck(string Name, string State, string Detail);

public sealed record DiagnosticReport(List<DiagnosticCheck> Checks, DateTimeOffset CompletedAt);
