/*
 * Units a sampling amount is measured in: traces, seconds, minutes or hours.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum SamplingOption
    {
        Traces,
        Seconds,
        Minutes,
        Hours
    }
}
