/*
 * Maps a worker process id to a management target by finding the IIS application configuration
 * that owns that process. It returns null for a non-positive id, when IIS cannot be profiled, or
 * when no configuration matches. Otherwise it asks the runtime inspector for the runtime family,
 * stores it on the configuration, and packs everything into a target record.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

namespace Elrolix.Agent.Core.Services.ApplicationManagement;

public sealed class ApplicationManagementTargetResolver : IApplicationManagementTargetResolver
{
    private readonly IServerConfigurator configurator;
    private readonly IApplicationRuntimeInspector runtimeInspector;

    public ApplicationManagementTargetResolver(
        IServerConfigurator configurator,
        IApplicationRuntimeInspector runtimeInspector)
    {
        this.configurator = configurator;
        this.runtimeInspector = runtimeInspector;
    }

    public ApplicationManagementTarget? Resolve(int processId)
    {
        if (processId <= 0 || !this.configurator.CanProfile(ProcessType.IIS))
        {
            return null;
        }

        var candidate = this.configurator
            .GetConfigurations(ProcessType.IIS, true)
            ?.OfType<IISApplicationConfiguration>()
            .SingleOrDefault(candidate =>
                candidate.WorkerProcessIds.Contains(processId) ||
                candidate.WorkerProcessId == processId);

        if (candidate == null)
        {
            return null;
        }

        // The result is written onto the configuration object itself, which is also handed back as
        // the target's Configuration.
        candidate.RuntimeFamily = this.runtimeInspector.Inspect(processId, candidate.Identifier);
        // RuntimeSupported needs a modifiable configuration and a classic CLR 4 or CoreCLR
        // runtime; IsRunning holds when any worker id is known.
        return new ApplicationManagementTarget(
            processId,
            ProcessType.IIS,
            candidate.Identifier,
            candidate.ApplicationCount,
            candidate.CanModify && candidate.RuntimeFamily is IISProfilerRuntimeFamily.ClrV4Classic or IISProfilerRuntimeFamily.CoreClr,
            candidate.WorkerProcessIds.Count > 0 || candidate.WorkerProcessId != 0,
            candidate);
    }
}
