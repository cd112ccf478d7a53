/*
 * Immutable snapshot describing one managed process: type, identifier, application count, support
 * and running flags, plus its source configuration.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Elrolix.Agent.Core.Services.ApplicationManagement;

public sealed record ApplicationManagementTarget(
    int ProcessId,
    ProcessType ProcessType,
    string Identifier,
    int ApplicationCount,
    bool RuntimeSupported,
    bool IsRunning,
    Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.IProfilerConfiguration Configuration);
