/*
 * Terminates a trace as an invalid request when its call count exceeds the configured maximum. A
 * count equal to the maximum still passes and returns null.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class MaximumCallCountFilter : TraceFilterBase, ITraceFilter
{
    private readonly int _maximumCallCount;

    public MaximumCallCountFilter(int maximumCallCount)
    {
        _maximumCallCount = maximumCallCount;
    }

    public string Name => "Maximum Call Count";

    public override IFilterResult Accept(ITraceDetails trace)
    {
        if (trace.Calls.Count > _maximumCallCount)
        {
            // The message carries both the limit and the actual count.
            return new FilterTerminationResult($"Call count is above {_maximumCallCount}: {trace.Calls.Count}", TerminationReason.InvalidRequest);
        }
        else
        {
            return null;
        }
    }
}
