/*
 * Result of a filter check: success flag, optional reason, and termination reason.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public interface IFilterResult
    {
        bool Success { get; }

        string? Reason { get; }

        TerminationReason TerminationReason { get; }
    }
}
