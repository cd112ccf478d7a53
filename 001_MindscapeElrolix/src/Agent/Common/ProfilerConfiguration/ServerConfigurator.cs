using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

public class ServerConfigurator : IServerConfigurator
{
    /// <summary>
    /// Only DotNetCore is ever registered; every other ProcessType is absent from this map.
    /// </summary>
    private readonly Dictionary<ProcessType, IConfigurationProvider> _providers = new Dictionary<ProcessType, IConfigurationProvider>();
    public IAgentSettingsStore AgentSettingsStore { get; }

    /// <summary>
    /// The logger is used once; the path configuration and isAzure are not used by this
    /// constructor.
    /// </summary>
    public ServerConfigurator(ILogger logger, IAgentSettingsStore agentSettingsStore, IAgentPathConfiguration agentConfiguration, bool isAzure = false)
    {
        logger.LogDebug("Registering DotNetCoreConfigurationProvider provider.");
        _providers.Add(ProcessType.DotNetCore,
            new DotNetCoreConfigurationProvider(agentSettingsStore));
    }

    public bool CanProfile(ProcessType processType)
    {
        // TryGetValue guards the lookup, so an unregistered type returns false instead of
        // throwing.
        return _providers.TryGetValue(processType, out _) && _providers[processType] != null;
    }

    /// <summary>
    /// Returns null, not an empty list, for an unregistered process type.
    /// </summary>
    public IList<IProfilerConfiguration> GetConfigurations(ProcessType processType, bool reload = false)
    {
        if (_providers.TryGetValue(processType, out var provider))
        {
            if (reload)
            {
                provider.LoadConfigurationData();
            }

            return provider.GetAllConfigurations();
        }

        return null;
    }

    public IProfilerConfiguration GetConfiguration(ProcessType processType, string identifier, bool reload = false)
    {
        if (_providers.TryGetValue(processType, out var provider))
        {
            if (reload)
            {
                provider.LoadConfigurationData();
            }

            return provider.GetConfiguration(identifier);
        }

        return null;
    }

    public bool Enable(ProcessType processType, IProfilerConfiguration configuration)
    {
        // Unlike the getters, these operations index the map directly and throw
        // KeyNotFoundException for an unregistered type; check CanProfile first.
        var provider = _providers[processType];
        return provider.Enable(configuration);
    }

    public bool Disable(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Disable(configuration);
    }

    public bool Restart(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Restart(configuration);
    }

    public bool Suspend(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Suspend(configuration);
    }

    public bool Resume(ProcessType processType, IProfilerConfiguration configuration)
    {
        var provider = _providers[processType];
        return provider.Resume(configuration);
    }

    public bool SupportsEnableDisable(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsEnableDisable;
    }

    public bool SupportsSuspendResume(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsSuspendResume;
    }

    public bool SupportsRestart(ProcessType processType)
    {
        var provider = _providers[processType];
        return provider.SupportsRestart;
    }

    /// <summary>
    /// A processId narrows each provider's reload to that one process; null rescans everything.
    /// </summary>
    public void ReloadAll(int? processId = null)
    {
        foreach (var configurationProvider in _providers)
        {
            configurationProvider.Value.LoadConfigurationData(processId);
        }
    }
}
