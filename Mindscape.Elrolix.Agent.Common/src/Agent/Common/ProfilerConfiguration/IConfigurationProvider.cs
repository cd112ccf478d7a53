/*
 * Loads and manages profiler configurations for one kind of host. LoadConfigurationData reads
 * them, optionally for a single process id, and the other members list, fetch and change them. The
 * Supports flags tell callers which of enable/disable, suspend/resume and restart are available.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public interface IConfigurationProvider
    {
        void LoadConfigurationData(int? processId = null);

        IList<IProfilerConfiguration> GetAllConfigurations();

        IProfilerConfiguration GetConfiguration(string identifier);

        bool Enable(IProfilerConfiguration configuration);

        bool Disable(IProfilerConfiguration configuration);

        bool Suspend(IProfilerConfiguration configuration);

        bool Resume(IProfilerConfiguration configuration);

        bool Restart(IProfilerConfiguration configuration);

        bool SupportsEnableDisable { get; }
        bool SupportsSuspendResume { get; }
        bool SupportsRestart { get; }
    }
}
