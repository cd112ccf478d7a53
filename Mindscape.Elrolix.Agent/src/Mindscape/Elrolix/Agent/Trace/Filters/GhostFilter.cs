/*
 * Rejects any trace that is a GhostTraceDetails with a failure result. It returns null, which
 * counts as a pass, for every other trace, and bundle handling comes from TraceFilterBase.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class GhostFilter : TraceFilterBase, IBundleFilter
{
    public string Name => "Ghost in the shell";

    public override IFilterResult Accept(ITraceDetails trace)
    {
        return trace is GhostTraceDetails
            ? new FilterFailureResult("Trace was a ghost in a shell")
            : null;
    }
}
