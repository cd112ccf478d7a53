/*
 * Interval units for sampling; Traces marks count-based simple sampling.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum SamplingOption
    {
        Traces, Seconds, Minutes, Hours
    }

}
