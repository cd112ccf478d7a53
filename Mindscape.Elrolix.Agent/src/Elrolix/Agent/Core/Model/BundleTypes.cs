/*
 * Enumerates three bundle kinds: Traces, Metrics and Stats.
 */
namespace Elrolix.Agent.Core.Model
{
    public enum BundleTypes
    {
        Traces,
        Metrics,
        Stats
    }
}
