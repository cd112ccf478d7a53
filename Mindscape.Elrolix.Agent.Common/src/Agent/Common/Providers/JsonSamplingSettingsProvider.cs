/*
 * Holds a sampling method and an optional JSON object of sampling settings, and reads single
 * numeric or enum values from it by name. A value that is missing, null or unreadable gives null
 * instead of an error.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Model;
using Newtonsoft.Json.Linq;

namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public class JsonSamplingSettingsProvider : ISamplingSettingsProvider
    {
        private readonly JObject? _samplingConfig;

        public JsonSamplingSettingsProvider(DataSamplingMethod samplingMethod, string? samplingSettings)
        {
            SamplingMethod = samplingMethod;
            if (samplingSettings != null)
            {
                try
                {
                    // Text that isn't a JSON object is swallowed and leaves _samplingConfig null,
                    // so every lookup returns null.
                    _samplingConfig = JObject.Parse(samplingSettings);
                }
                catch(Newtonsoft.Json.JsonException)
                {
                }
            }
        }

        public DataSamplingMethod SamplingMethod { get; }

        public T? GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct
        {
            if (_samplingConfig == null)
            {
                return null;
            }

            try
            {
                JToken? toRead = null;
                switch (settingName)
                {
                    case SamplingSettingName.SampleAmount:
                        toRead = _samplingConfig["SampleAmount"];
                        break;

                    case SamplingSettingName.SampleIntervalAmount:
                        toRead = _samplingConfig["SampleIntervalAmount"];
                        break;

                    case SamplingSettingName.SampleBucketSize:
                        toRead = _samplingConfig["SampleBucketSize"];
                        break;

                    case SamplingSettingName.SampleIntervalOption:
                        toRead = _samplingConfig["SampleIntervalOption"];
                        break;
                }

                // Property names match exactly. {"SampleAmount": 5} read as int gives 5, while
                // "abc" throws FormatException and gives null, as does a name missing from the
                // switch.
                return toRead == null || toRead.Type == JTokenType.Null ? null : toRead.Value<T>();
            }
            catch (FormatException)
            {
                return null;
            }
        }
    }
}
