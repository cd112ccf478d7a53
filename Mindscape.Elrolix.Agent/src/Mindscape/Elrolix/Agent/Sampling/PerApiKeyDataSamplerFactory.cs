/*
 * Picks a data sampler for each trace from samplers built once, at construction, out of a process
 * configuration's sampling settings. The constructor creates a default sampler from the
 * process-level method and one sampler per sampling override, each through a table that maps a
 * sampling method to a factory delegate. GetDataSampler tests the overrides against the trace and
 * falls back to the default. A snapshot of the sampling settings is kept so SamplingIsDifferent
 * can tell whether a newly received configuration differs in sampling.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Elrolix.Common.Primitive.DateProvider;
using ILogger = Microsoft.Extensions.Logging.ILogger;
using LogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Sampling;
/// <summary>
/// This class never rebuilds its samplers after the constructor runs, so changed settings take
/// effect here only through a new instance.
/// </summary>
public class PerApiKeyDataSamplerFactory : IPerApiKeyDataSamplerFactory
{
    private readonly IDateProvider _dateProvider;
    private readonly ILogger _logger;

    private readonly IDataSampler _defaultApiKeyDataSampler;
    /// <summary>
    /// Keyed by the override itself, which doubles as the trace matcher; Add throws
    /// ArgumentException if two overrides in the list are equal.
    /// </summary>
    private readonly Dictionary<ISamplingOverride, IDataSampler> _overrideDataSamplers = new ();

    /// <summary>
    /// Maps each sampling method to a factory; a method missing from this table makes the indexer
    /// in CreateDataSamplerForOverride throw KeyNotFoundException. Only the Thumbprint factory uses
    /// the date provider.
    /// </summary>
    private readonly Dictionary<DataSamplingMethod, Func<IDateProvider, ISamplingSettingsProvider, IDataSampler>> _dataSamplerConstructors = new ()
    {
        { DataSamplingMethod.None, (_, _) => new AcceptAllSampler() },
        { DataSamplingMethod.Simple, (_, samplingSettingsProvider) => SimpleRateSampler.Create(samplingSettingsProvider) },
        { DataSamplingMethod.Thumbprint, (dateProvider, samplingSettingsProvider) => PerTraceThumbprintRateSampler.Create(dateProvider, samplingSettingsProvider) },
    };

    private readonly IProcessConfiguration _processConfiguration;

    public PerApiKeyDataSamplerFactory(IProcessConfiguration processConfiguration, IDateProvider dateProvider, ILogger logger)
    {
        // Both fields must be set before CreateDataSamplerForProcess runs below, because it logs
        // and the sampler factories receive the date provider.
        _dateProvider = dateProvider;
        _logger = logger;

        _defaultApiKeyDataSampler = CreateDataSamplerForProcess(processConfiguration);
        // A copy of the sampling settings: the settings store changes its configurations in place
        // when new settings arrive, and SamplingIsDifferent must see what these samplers were built from.
        _processConfiguration = processConfiguration == null ? null : new ProcessConfiguration
        {
            SamplingMethod = processConfiguration.SamplingMethod,
            SamplingConfig = processConfiguration.SamplingConfig,
            SamplingOverrides = processConfiguration.SamplingOverrides
        };

        if (processConfiguration != null)
        {
            InitializeOverrideDataSamplers(processConfiguration.SamplingOverrides);
        }
        else
        {
            _logger.Log(nameof(PerApiKeyDataSamplerFactory), LogLevel.Debug, $"The configuration was not found for process, using default data sampler with no overrides");
        }
    }

    /// <summary>
    /// Chooses the sampler to be used for the given trace: the first matching override sampler, otherwise the default one
    /// </summary>
    public IDataSampler GetDataSampler(DetailsBundle trace)
    {
        // Checked once per call so the interpolated messages inside the loop are not built when
        // Debug logging is off.
        bool log = _logger.IsEnabled(Microsoft.Extensions.Logging.LogLevel.Debug);

        // Overrides are tried in the dictionary's enumeration order and the first match wins, so
        // when overrides overlap, that order decides which sampler a trace gets.
        foreach (KeyValuePair<ISamplingOverride, IDataSampler> overrideSamplerPair in _overrideDataSamplers)
        {
            bool match = overrideSamplerPair.Key.IsMatching(trace);

            if (match)
            {
                if (log)
                {
                    _logger.Log(nameof(GetDataSampler), LogLevel.Debug, $"GetDataSampler: choosing data sampler for trace: {trace.PrimaryTrace.WildcardedDisplayName}, override sampler found - override data sampler, with override data: {overrideSamplerPair.Key.OverrideData}");
                }

                return overrideSamplerPair.Value;
            }
            else
            {
                if (log)
                {
                    _logger.Log(nameof(GetDataSampler), LogLevel.Debug, $"GetDataSampler: data sampler NOT matched: {trace.PrimaryTrace.WildcardedDisplayName}, override sampler found - override data sampler, with override data: {overrideSamplerPair.Key.OverrideData}");
                }
            }
        }

        if (log)
        {
            _logger.Log(nameof(GetDataSampler), LogLevel.Debug, $"GetDataSampler: choosing data sampler for trace: {trace.PrimaryTrace.WildcardedDisplayName}, override sampler NOT found - default data sampler is used");
        }

        return _defaultApiKeyDataSampler;
    }

    public bool SamplingIsDifferent(IProcessConfiguration config)
    {
        // A missing snapshot means the factory was built from a null configuration with the
        // accept-all default, so only a non-null new configuration counts as different.
        if (_processConfiguration is null)
        {
            if (config is null)
                return false;
            else
                return true;
        }

        return !this._processConfiguration.SamplingSettingsAreEqual(config);
    }

    private void InitializeOverrideDataSamplers(IList<SamplingOverride> samplingOverrides)
    {
        _logger.Log(nameof(InitializeOverrideDataSamplers), LogLevel.Debug, $"PerApiKeyDataSamplerFactory: init override data samplers");

        foreach (var samplingOverride in samplingOverrides)
        {
            // Each override is passed in as its own settings provider, so its own method and
            // config select the sampler type.
            var dataSampler = CreateDataSamplerForOverride(samplingOverride);
            this._overrideDataSamplers.Add(samplingOverride, dataSampler);
        }
    }

    private IDataSampler CreateDataSamplerForProcess(IProcessConfiguration processConfiguration)
    {
        if (processConfiguration != null)
        {
            _logger.Log(nameof(CreateDataSamplerForProcess), LogLevel.Debug, $"CreateDataSamplerForProcess: creating sampler for configuration with Identifier: {processConfiguration.Identifier}, settings: {processConfiguration.SamplingConfig}");
        }
        else
        {
            _logger.Log(nameof(CreateDataSamplerForProcess), LogLevel.Debug, $"CreateDataSamplerForProcess: creating sampler for NULL configuration");
        }

        // A null configuration gives a null provider, which CreateDataSamplerForOverride treats as
        // DataSamplingMethod.None, yielding an AcceptAllSampler.
        ISamplingSettingsProvider samplingProvider = processConfiguration?.GetSamplingSettingsProvider();

        return CreateDataSamplerForOverride(samplingProvider);
    }

    private IDataSampler CreateDataSamplerForOverride(ISamplingSettingsProvider samplingSettingsProvider)
    {
        // A null provider or a null method falls back to None. For example, SamplingMethod Simple
        // hands the provider to SimpleRateSampler.Create, and the date provider is ignored.
        DataSamplingMethod samplingMethod = samplingSettingsProvider?.SamplingMethod ?? DataSamplingMethod.None;
        IDataSampler dataSampler = _dataSamplerConstructors[samplingMethod].Invoke(_dateProvider, samplingSettingsProvider);
        return dataSampler;
    }
}
