/*
 * Thumbprint sampling settings: SampleAmount traces per URL in each interval, where the interval
 * is SampleIntervalAmount counted in the unit SampleIntervalOption. Only the three settable
 * numbers go into the JSON; Interval, Description and SamplingMethod are derived and marked
 * JsonIgnore.
 */
using Newtonsoft.Json;
using System;
using System.Diagnostics.CodeAnalysis;

namespace Mindscape.Elrolix.Agent.Common.Model
{
    /// <summary>
    /// Gives the sampling algorithm two numbers
    /// SampleAmount of every N per URL will get sent to the API
    /// </summary>
    public class TraceThumbprintSamplingSettings : ISamplingSettings
    {
        [JsonIgnore]
        public DataSamplingMethod SamplingMethod => DataSamplingMethod.Thumbprint;

        public int SampleAmount { get; set; }

        public int SampleIntervalAmount { get; set; }

        public SamplingOption SampleIntervalOption { get; set; }

        [JsonIgnore]
        public TimeSpan Interval
        {
            get
            {
                // Seconds and Hours map directly. Minutes, and also Traces, fall through to
                // minutes, so an amount of 5 with Traces gives five minutes.
                switch (SampleIntervalOption)
                {
                    case SamplingOption.Seconds:
                        return TimeSpan.FromSeconds(SampleIntervalAmount);
                    case SamplingOption.Hours:
                        return TimeSpan.FromHours(SampleIntervalAmount);
                }

                // default
                return TimeSpan.FromMinutes(SampleIntervalAmount);
            }
        }

        [JsonIgnore]
        public string Description
        {
            get
            {
                // The trailing 's' is trimmed from the unit name and added back for amounts above
                // 1. Minutes with 1 gives "minute", so 2 traces every 10 minutes reads "Sample 2
                // traces every 10 minutes per URL".
                var samplingOption = SampleIntervalOption.ToString().ToLowerInvariant().TrimEnd('s') + (SampleIntervalAmount > 1 ? "s" : string.Empty);
                var tracesString = SampleAmount > 1 ? "traces" : "trace";

                return $"Sample {SampleAmount} {tracesString} every {SampleIntervalAmount} {samplingOption} per URL";
            }
        }

        [ExcludeFromCodeCoverage]
        public string GetJsonSettings()
        {
            return JsonConvert.SerializeObject(this);
        }
    }
}
