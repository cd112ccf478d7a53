/*
 * Turns a stored process configuration into sampling settings. One lazily created instance keeps a
 * map from sampling method to factory function. GetSettings looks up the method named by the
 * configuration's sampling provider and passes that provider to the function. With no
 * configuration or no provider, it builds Thumbprint settings from defaults.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class SamplingSettingsFactory
    {
        private readonly System.Collections.Generic.IDictionary<DataSamplingMethod, Func<ISamplingSettingsProvider, ISamplingSettings>> _allSettingsConstructors;
        public const DataSamplingMethod DefaultSamplingMethod = DataSamplingMethod.Thumbprint;
        private static SamplingSettingsFactory _instance;

        public static SamplingSettingsFactory GetInstance()
        {
            // Created on the first call and reused by every later call.
            return _instance = _instance ?? new SamplingSettingsFactory();
        }

        private SamplingSettingsFactory()
        {
            _allSettingsConstructors = new System.Collections.Generic.Dictionary<DataSamplingMethod, Func<ISamplingSettingsProvider, ISamplingSettings>>
            {
                {DataSamplingMethod.None, CreateNoSamplingSettings},
                {DataSamplingMethod.Simple, CreateSimpleSamplingSettings},
                {DataSamplingMethod.Thumbprint, CreateTraceThumbprintSamplingSettings }
            };
        }

        public ISamplingSettings GetSettings(IProcessConfiguration processConfiguration)
        {
            var samplingSettingsProvider = processConfiguration?.GetSamplingSettingsProvider();
            
            if (samplingSettingsProvider == null)
            {
                //default to Thumbprint
                return _allSettingsConstructors[DefaultSamplingMethod](null);
            }

            // A sampling method missing from the map throws KeyNotFoundException.
            return _allSettingsConstructors[samplingSettingsProvider.SamplingMethod](samplingSettingsProvider);
        }

        public NoSamplingSettings CreateNoSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            return new NoSamplingSettings();
        }

        public SimpleSamplingSettings CreateSimpleSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            // The defaults 5 and 10 apply only when the provider is null, which GetSettings never
            // passes here, so they matter only for direct calls. With a provider, its returned
            // values are used as they are.
            var sampleAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 5;
            var sampleBucketSize = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleBucketSize) ?? 10;
            return new SimpleSamplingSettings
            {
                SampleBucketSize = sampleBucketSize,
                SampleAmount = sampleAmount
            };
        }

        public TraceThumbprintSamplingSettings CreateTraceThumbprintSamplingSettings(ISamplingSettingsProvider samplingSettingsProvider)
        {
            var sampleAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleAmount) ?? 1;
            var sampleIntervalAmount = samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalAmount) ?? 1;
            // Stored as an int and cast to SamplingOption. With no provider, the result is amount
            // 1, interval amount 1 and Minutes.
            var sampleIntervalOption = (SamplingOption)(samplingSettingsProvider?.GetSamplingSetting<int>(SamplingSettingName.SampleIntervalOption) ?? (int)SamplingOption.Minutes);
            return new TraceThumbprintSamplingSettings
            {
                SampleAmount = sampleAmount,
                SampleIntervalAmount = sampleIntervalAmount,
                SampleIntervalOption = sampleIntervalOption
            };
        }
    }
}
