/*
 * Persistent store of agent-wide settings: the agent id, a default API key, and per-process
 * configurations keyed by process type and identifier. Those configurations carry sampling
 * settings and overrides, live and user-defined blacklists, and enabled and suspended state.
 * Reload and SaveChanges handle persistence, and two events report changes and reloads.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public interface IAgentSettingsStore
    {
        Guid AgentId { get; }

        string DefaultApiKey { get; set; }

        event EventHandler SettingsChanged;

        /// <summary>
        /// Raised after every Reload, whether or not anything changed.
        /// </summary>
        event EventHandler SettingsReloaded;

        // Configurations
        IProcessConfiguration GetConfiguration(string identifier);
        IProcessConfiguration GetConfigurationByApiKey(string apiKey);
        /// <summary>
        /// The identifier-only GetConfiguration overload searches without a process type, while
        /// this overload narrows the search by type.
        /// </summary>
        IProcessConfiguration GetConfiguration(ProcessType processType, string identifier);
        IProcessConfiguration[] GetConfigurations(ProcessType processType);
        IProcessConfiguration[] GetAllConfigurations();
        void SetConfiguration(ProcessType processType, IProfilerConfiguration configuration);
        bool RemoveConfiguration(ProcessType processType, string identifier);
        void SetSamplingConfiguration(
            IProcessConfiguration configuration,
            ISamplingSettings samplingSettings,
            IList<SamplingOverride> samplingOverrides
        );
        void SetLiveBlacklists(IProcessConfiguration configuration, IEnumerable<LiveBlacklistConfiguration> liveBlacklists);
        void SetUserDefinedBlacklist(IProcessConfiguration configuration, IEnumerable<string> userDefinedBlacklist);
        void SetEnabled(ProcessType processType, string identifier, bool enabled);
        void SetSuspendedStatus(ProcessType processType, string identifier, bool suspended);
        bool IsSuspended(ProcessType processType, string identifier);

        // Persistence
        void Reload();
        void SaveChanges();
        void ResetAgentId();
    }
}
