/*
 * Maps a GET /status route that reports the agent id, a fixed "Running" state, the executing
 * assembly's version, the process id and the installer outcome. Both services are injected on each
 * request, and the outcome is read again on every call. A read that throws InvalidDataException
 * becomes a placeholder summary marked unauthenticated, so the endpoint still answers.
 */
using System.Reflection;
using Mindscape.Elrolix.Agent.Common.Providers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Routing;
using Microsoft.AspNetCore.Mvc;
using Elrolix.Agent.Core.Installer;
using Mindscape.Elrolix.Agent.Common;

namespace Elrolix.Agent.Core.Endpoints;

public static class StatusEndpoints
{
    public static void RegisterStatusEndpoints(this IEndpointRouteBuilder endpoints)
    {
        endpoints.MapGet("/status", 
            ([FromServices] IAgentSettingsStore agentSettingsStore, [FromServices] IInstallerOutcomeReader installerOutcomeReader) => Task.FromResult(new AgentStatus(
                agentSettingsStore.AgentId,
                "Running",
                Assembly.GetExecutingAssembly().GetName().Version?.ToString(3) ?? "Unknown",
                Environment.ProcessId,
                ReadInstallerOutcome(installerOutcomeReader))));
    }

    private static InstallerOutcomeSummary ReadInstallerOutcome(IInstallerOutcomeReader reader)
    {
        try
        {
            return reader.ReadCurrent();
        }
        catch (InvalidDataException)
        {
            // The fallback has schema version 1, operation "status" and the current UTC time. It
            // lists one CoreAgent subsystem, flagged retryable with remediation RepairOrReinstall.
            return new InstallerOutcomeSummary(
                1,
                string.Empty,
                string.Empty,
                "status",
                DateTimeOffset.UtcNow,
                string.Empty,
                string.Empty,
                "Unknown",
                [new InstallerSubsystemSummary("CoreAgent", "Unknown", "OutcomeAuthenticationFailed", true, "RepairOrReinstall", 0)],
                string.Empty)
            {
                Authenticated = false
            };
        }
    }
}

public sealed record AgentStatus(Guid AgentId, string Status, string Version, int ProcessId, InstallerOutcomeSummary? InstallerOutcome = null);
