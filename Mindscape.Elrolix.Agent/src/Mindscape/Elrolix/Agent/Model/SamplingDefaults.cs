/*
 * Default sampling values: which option to use, an amount and a bucket size.
 */
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Model;

public class SamplingDefaults
{
    public SamplingOption SampleOption { get; set; }

    public int SampleAmount { get; set; }

    public int SampleBucketSize { get; set; }
}
