using System.Collections.Generic;
using System.Threading;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Sampling;

/// <summary>
/// Chooses the sampler for a bundle through one PerApiKeyDataSamplerFactory per API key. A key's
/// factory is rebuilt when its sampling settings change, so the samplers (and their counters and
/// token buckets) live as long as the settings they were made from.
/// </summary>
public class DataSamplerFactory : IDataSamplerFactory
{
    private readonly IProcessConfigurationProvider _processConfigurationProvider;
    private readonly IAgentSettingsStore _agentSettingsStore;
    private readonly IApplicationSettingsManagementService _applicationSettingsManagementService;
    private readonly IApplicationSettingsCache _applicationSettingsCache;
    private readonly IDateProvider _dateProvider;
    private readonly ILogger _logger;
    private readonly Dictionary<string, IPerApiKeyDataSamplerFactory> _factories = new();

    /// <summary>
    /// The factory does no background work, so the token is not kept.
    /// </summary>
    public DataSamplerFactory(
        IProcessConfigurationProvider processConfigurationProvider,
        IAgentSettingsStore agentSettingsStore,
        IApplicationSettingsManagementService applicationSettingsManagementService,
        IApplicationSettingsCache applicationSettingsCache,
        IDateProvider dateProvider,
        ILogger logger,
        CancellationToken token)
    {
        _processConfigurationProvider = processConfigurationProvider;
        _agentSettingsStore = agentSettingsStore;
        _applicationSettingsManagementService = applicationSettingsManagementService;
        _applicationSettingsCache = applicationSettingsCache;
        _dateProvider = dateProvider;
        _logger = logger;
    }

    /// <summary>
    /// A key seen for the first time is reported to the settings service, which fetches its settings
    /// from the API. Bundles with no key at all share one factory built without a configuration.
    /// </summary>
    public IDataSampler GetDataSampler(DetailsBundle trace)
    {
        var apiKey = GetApiKey(trace);
        var configuration = GetConfiguration(apiKey);

        lock (_factories)
        {
            if (!_factories.TryGetValue(apiKey, out var factory))
            {
                if (apiKey.Length > 0)
                {
                    _applicationSettingsManagementService.ObserveApiKey(apiKey);
                }
            }
            else if (!factory.SamplingIsDifferent(configuration))
            {
                return factory.GetDataSampler(trace);
            }

            factory = new PerApiKeyDataSamplerFactory(configuration, _dateProvider, _logger);
            _factories[apiKey] = factory;
            return factory.GetDataSampler(trace);
        }
    }

    /// <summary>
    /// The trace's own key, else the key the profiler reported for its process, else the agent's
    /// default key; empty when none is known.
    /// </summary>
    private string GetApiKey(DetailsBundle trace)
    {
        var apiKey = trace.ApiKey;
        if (string.IsNullOrEmpty(apiKey))
        {
            apiKey = _processConfigurationProvider.GetApiKeyByProcessId(trace.ProcessId);
        }

        if (string.IsNullOrEmpty(apiKey))
        {
            apiKey = _agentSettingsStore.DefaultApiKey;
        }

        return apiKey?.Trim() ?? string.Empty;
    }

    /// <summary>
    /// Settings fetched from the API are the newest; the stored configuration serves a key whose
    /// settings have not been fetched (or carried no sampling settings).
    /// </summary>
    private IProcessConfiguration GetConfiguration(string apiKey)
    {
        if (apiKey.Length == 0)
        {
            return null;
        }

        return _applicationSettingsCache.GetSamplingConfiguration(apiKey)
               ?? _processConfigurationProvider.GetConfigurationForApiKey(apiKey);
    }
}
