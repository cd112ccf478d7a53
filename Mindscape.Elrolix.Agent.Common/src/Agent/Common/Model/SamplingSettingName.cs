/*
 * Names of individual sampling settings, with Unknown as the zero default.
 */
namespace Mindscape.Elrolix.Agent.Common.Model;

public enum SamplingSettingName
{
    Unknown,
    SampleAmount,
    SampleBucketSize,
    SampleIntervalOption,
    SampleIntervalAmount
}
