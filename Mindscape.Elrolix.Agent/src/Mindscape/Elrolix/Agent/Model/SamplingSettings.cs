using System.Collections.Generic;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Model;

public class SamplingSettings
{
    public SamplingDefaults DefaultSettings { get; set; }

    public List<SamplingOverride> Overrides {get;set;}

    /// <summary>
    /// Only DefaultSettings is read, and it must be non-null. Any option other than Traces yields
    /// thumbprint settings, which reuse SampleBucketSize as the interval amount and SampleOption as
    /// the interval option.
    /// </summary>
    public ISamplingSettings ToISamplingSettings()
    {
        ISamplingSettings settings;

        if (DefaultSettings.SampleOption == SamplingOption.Traces)
        {
            settings = new SimpleSamplingSettings()
            {
                SampleAmount = DefaultSettings.SampleAmount,
                SampleBucketSize = DefaultSettings.SampleBucketSize,
            };
        }
        else
        {
            settings = new TraceThumbprintSamplingSettings()
            {
                SampleAmount = DefaultSettings.SampleAmount,
                SampleIntervalAmount = DefaultSettings.SampleBucketSize,
                SampleIntervalOption = DefaultSettings.SampleOption,
            };
        }

        return settings;
    }
}
