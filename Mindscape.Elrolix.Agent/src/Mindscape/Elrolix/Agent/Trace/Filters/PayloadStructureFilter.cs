/*
 * Fails traces that are null or lack an entry point and asks for debug output on such failures.
 * Through TraceFilterBase, a failing primary trace fails the bundle, while failing thread traces
 * are just removed.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class PayloadStructureFilter : TraceFilterBase, IBundleFilter
{
    public string Name => "Payload Structure";

    public override bool SaveDebugOutputOnFailure => true;

    public override IFilterResult Accept(ITraceDetails trace)
    {
        if (trace == null)
        {
            return new FilterFailureResult("Trace is null");
        }

        if (trace.EntryPoint == null)
        {
            return new FilterFailureResult("EntryPoint is null");
        }

        return null;
    }
}
