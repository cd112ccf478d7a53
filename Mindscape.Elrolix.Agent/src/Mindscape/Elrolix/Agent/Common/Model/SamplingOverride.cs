/*
 * A per-trace sampling override whose JSON payload is read according to Type. Type 0 targets an
 * exact trace URL, Type 1 targets the entry-point method name of a non-HTTP trace, and any other
 * value never matches and yields no settings. IsMatching decides whether a bundle falls under the
 * override, GetSamplingSetting reads its numbers, and SamplingMethod derives Simple or Thumbprint
 * from the interval option. The JSON is parsed at most once and then cached; changing Type or
 * OverrideData clears the cache so the next read parses again.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Providers;
using Newtonsoft.Json;
using System;

namespace Mindscape.Elrolix.Agent.Common.Model
{
    public class SamplingOverride : ISamplingOverride, ISamplingSettingsProvider
    {
        /// <summary>
        /// Holds the parsed DTO or null; it is typed as object because the DTO class depends on
        /// Type.
        /// </summary>
        private object _overrideInstance;
        /// <summary>
        /// Set once a parse has been tried, even if it failed or the data was empty, so a failed
        /// parse is not retried until the next reset.
        /// </summary>
        private bool _deserializationAttempted;
        private int _type;
        private string _overrideData;

        public int Type
        {
            get => _type;
            set
            {
                // Assigning the same value returns early, so the cached parse survives.
                if (_type == value)
                {
                    return;
                }

                _type = value;
                ResetCachedOverride();
            }
        }

        public string OverrideData
        {
            get => _overrideData;
            set
            {
                // Ordinal comparison, so only a real change in the text discards the cache.
                if (string.Equals(_overrideData, value, StringComparison.Ordinal))
                {
                    return;
                }

                _overrideData = value;
                ResetCachedOverride();
            }
        }

        public bool IsMatching(DetailsBundle trace)
        {
            // Non-HTTP traces leave traceUrl null here.
            var httpTraceDetails = trace.PrimaryTrace as HttpTraceDetails;
            var traceUrl = httpTraceDetails?.Url;

            // 0 is URL - override applies when the trace URL matches exactly
            if (Type == 0)
            {
                var overrrideByUrlDeserialized = DeserializeOverride<SamplingOverrideByUrl>();

                if (overrrideByUrlDeserialized == null)
                {
                    return false;
                }

                // The comparison ignores case and needs the whole URL to match; there is no prefix
                // or wildcard matching.
                return string.Equals(overrrideByUrlDeserialized.Url, traceUrl, StringComparison.OrdinalIgnoreCase);
            }

            // 1 is TraceName - override applies only by trace/method metadata, never an HTTP URL.
            if (Type == 1)
            {
                if (traceUrl != null)
                {
                    return false;
                }

                var overrrideByTraceNameDeserialized = DeserializeOverride<SamplingOverrideByTraceName>();
                // Missing or unparseable JSON gives null here, and so no match.
                return overrrideByTraceNameDeserialized != null
                    && IsTraceNameMatch(overrrideByTraceNameDeserialized.TraceName, trace.PrimaryTrace);
            }

            return false;
        }

        public Nullable<T> GetSamplingSetting<T>(SamplingSettingName settingName) where T : struct
        {
            // Any other Type returns null, meaning the setting is undefined.
            if (Type == 0 || Type == 1)
            {
                // The cast to the base DTO lets both branches of the conditional share one type.
                SamplingOverrideDto overrideDetail = Type == 0
                    ? DeserializeOverride<SamplingOverrideByUrl>()
                    : (SamplingOverrideDto)DeserializeOverride<SamplingOverrideByTraceName>();

                if (overrideDetail == null)
                {
                    return null;
                }

                switch (settingName)
                {
                    case SamplingSettingName.SampleAmount:
                        return (T)Convert.ChangeType(overrideDetail.SampleAmount, typeof(T));
                    // SampleBucketSize serves as both the bucket size and the interval amount, so
                    // Simple and Thumbprint readers of one override see the same number.
                    case SamplingSettingName.SampleBucketSize:
                    case SamplingSettingName.SampleIntervalAmount:
                        return (T)Convert.ChangeType(overrideDetail.SampleBucketSize, typeof(T));
                    case SamplingSettingName.SampleIntervalOption:
                        return (T)Convert.ChangeType(overrideDetail.SampleOption, typeof(T));
                }                
            }

            return null;
        }

        [JsonIgnore]
        public DataSamplingMethod SamplingMethod
        {
            get
            {
                if (Type == 0 || Type == 1)
                {
                    // Only an interval option of Traces gives Simple; Seconds, Minutes, Hours or a
                    // missing value all give Thumbprint.
                    var intervalOption = this.GetSamplingSetting<SamplingOption>(SamplingSettingName.SampleIntervalOption);
                    
                    if(intervalOption ==  SamplingOption.Traces)
                    {
                        return DataSamplingMethod.Simple;
                    }
                    else
                    {
                        return DataSamplingMethod.Thumbprint;
                    }
                }

                return DataSamplingMethod.None;
            }
        }

        /// <summary>
        /// Deserialize the OverrideData field to the required type
        /// </summary>
        /// <returns>An overrride detail DTO if the data can be parsed as such, otherwise null</returns>
        private T DeserializeOverride<T>() where T : class
        {
            // The cache holds one T at a time. This stays consistent because each Type value
            // always asks for the same DTO class and changing Type resets the cache.
            if (!_deserializationAttempted)
            {
                _deserializationAttempted = true;

                if (!string.IsNullOrEmpty(OverrideData))
                {
                    try
                    {
                        // Only JsonException is caught; any other exception reaches the caller.
                        _overrideInstance = JsonConvert.DeserializeObject<T>(OverrideData);
                    }
                    catch (JsonException)
                    {
                        _overrideInstance = null;
                    }
                }
            }

            // Empty data or a failed parse leaves null here.
            return _overrideInstance as T;
        }

        private void ResetCachedOverride()
        {
            _overrideInstance = null;
            _deserializationAttempted = false;
        }

        /// <summary>
        /// Compare method or class+method (and variants) to find a match
        /// </summary>
        /// <param name="expectedName">The name provided in the override json</param>
        /// <param name="trace">The trace to check</param>
        /// <returns>True for a match</returns>
        private static bool IsTraceNameMatch(string expectedName, ITraceDetails trace)
        {
            var methods = trace.Methods;
            var entryPoint = trace.EntryPoint;

            // A trace with no entry point or no methods matches only the literal name "Empty
            // trace", ignoring case.
            if (entryPoint == null || methods == null || methods.Count == 0)
            {
                return string.Equals(expectedName, "Empty trace", StringComparison.OrdinalIgnoreCase);
            }

            // Falls back to the first method when no method's FunctionId equals the entry point's.
            var method = methods[0];
            for (int i = 0; i < methods.Count; i++)
            {
                if (methods[i].FunctionId == entryPoint.FunctionId)
                {
                    method = methods[i];
                    break;
                }
            }

            return IsQualifiedMethodNameMatch(expectedName, method.ClassName, method.MethodName);
        }

        private static bool IsQualifiedMethodNameMatch(string expectedName, string className, string methodName)
        {
            if (expectedName == null)
            {
                return false;
            }

            var classNameLength = className?.Length ?? 0;
            var methodNameLength = methodName?.Length ?? 0;
            // For class Foo and method Bar, only a 7-character name with '.' at index 3 can match,
            // such as "foo.bar". The length check also keeps that index in range. A null class
            // name counts as empty, so ".Bar" can match it.
            if (expectedName.Length != classNameLength + methodNameLength + 1 || expectedName[classNameLength] != '.')
            {
                return false;
            }

            // Both halves are compared ignoring case, using spans instead of allocating
            // substrings.
            return expectedName.AsSpan(0, classNameLength).Equals(className.AsSpan(), StringComparison.OrdinalIgnoreCase)
                && expectedName.AsSpan(classNameLength + 1, methodNameLength).Equals(methodName.AsSpan(), StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Fields shared by both JSON shapes, filled from JSON properties of the same names.
        /// </summary>
        private class SamplingOverrideDto
        {
            public int SampleAmount { get; set; }
            public int SampleBucketSize { get; set; }
            public SamplingOption SampleOption { get; set; }
        }

        private class SamplingOverrideByUrl : SamplingOverrideDto
        {
            public string Url { get; set; }
        }

        private class SamplingOverrideByTraceName : SamplingOverrideDto
        {
            public string TraceName { get; set; }
        }
    }
}
