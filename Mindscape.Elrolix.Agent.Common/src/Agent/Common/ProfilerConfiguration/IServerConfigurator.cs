/*
 * Performs profiler configuration work per process type. Each member takes a ProcessType and acts
 * on that type's configurations, in parallel with IConfigurationProvider's members. The getters
 * take a reload flag, and ReloadAll accepts an optional process id. CanProfile says whether a
 * process type can be profiled at all.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public interface IServerConfigurator
    {
        bool CanProfile(ProcessType processType);

        IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false);

        IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false);

        bool Enable(ProcessType processType, IProfilerConfiguration configuration);

        bool Disable(ProcessType processType, IProfilerConfiguration configuration);

        bool Restart(ProcessType processType, IProfilerConfiguration configuration);

        bool Suspend(ProcessType processType, IProfilerConfiguration configuration);

        bool Resume(ProcessType processType, IProfilerConfiguration configuration);

        bool SupportsEnableDisable(ProcessType processType);

        bool SupportsSuspendResume(ProcessType processType);

        bool SupportsRestart(ProcessType processType);

        void ReloadAll(int? processId = null);
    }
}
