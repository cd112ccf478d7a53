/*
 * Contracts for turning stored agent settings into process configurations keyed by int, with a
 * variant that reports which ProcessType it handles.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Elrolix.Agent.Core.Services.Configuration
{
    public interface IProcessConfigurationMapper
    {
        IDictionary<int, IProcessConfiguration> MapToIdentifiedProcesses(IAgentSettingsStore settingsStore);
    }

    public interface ITypeAwareProcessConfigurationMapper : IProcessConfigurationMapper
    {
        ProcessType SupportedProcessType { get; }
    }
}
