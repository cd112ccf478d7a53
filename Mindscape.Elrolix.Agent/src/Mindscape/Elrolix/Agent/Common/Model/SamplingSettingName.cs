/*
 * Names of sampling values readable through GetSamplingSetting; Unknown yields null.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum SamplingSettingName
    {
        Unknown,
        SampleAmount,
        SampleBucketSize,
        SampleIntervalOption,
        SampleIntervalAmount
    }
}
