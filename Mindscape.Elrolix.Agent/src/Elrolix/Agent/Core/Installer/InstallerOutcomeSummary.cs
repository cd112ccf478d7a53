/*
 * Records an installer run's outcome: product, operation, timing, overall state and a
 * per-subsystem breakdown of reason, retryability, remediation and affected count.
 */
namespace Elrolix.Agent.Core.Installer;

public sealed record InstallerOutcomeSummary(
    int SchemaVersion,
    string ProductCode,
    string ProductVersion,
    string Operation,
    DateTimeOffset TimestampUtc,
    string AttemptId,
    string DetailedRecordDigest,
    string OverallState,
    IReadOnlyList<InstallerSubsystemSummary> Subsystems,
    string Authentication)
{
    /// <summary>
    /// Defaults to true, so a summary counts as authenticated unless its creator sets false.
    /// </summary>
    public bool Authenticated { get; init; } = true;
}

public sealed record InstallerSubsystemSummary(
    string Subsystem,
    string State,
    string ReasonCode,
    bool Retryable,
    string RemediationId,
    int AffectedCount);
