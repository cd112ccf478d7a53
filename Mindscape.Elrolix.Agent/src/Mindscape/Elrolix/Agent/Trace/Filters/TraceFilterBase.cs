/*
 * Lets a filter written for single traces act on a whole bundle. The primary trace is checked
 * first, and a failing result is returned at once. Each thread trace that fails is then removed in
 * place, with order kept. Null from the per-trace Accept counts as a pass, and a bundle that gets
 * past the primary check receives one shared success result.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public abstract class TraceFilterBase
{
    private static readonly IFilterResult SuccessResult = new FilterSuccessResult();

    public abstract IFilterResult Accept(ITraceDetails trace);

    public virtual bool SaveDebugOutputOnFailure => false;

    public virtual IFilterResult Accept(DetailsBundle bundle)
    {
        IFilterResult result = Accept(bundle.PrimaryTrace);

        if (result != null && !result.Success)
        {
            return result;
        }

        if (bundle.ThreadTraces != null)
        {
            var keptCount = 0;
            var originalCount = bundle.ThreadTraces.Count;

            for (var i = 0; i < originalCount; i++)
            {
                var thread = bundle.ThreadTraces[i];
                result = Accept(thread);

                // A failing thread trace is dropped rather than failing the bundle, and its result
                // is discarded.
                if (result != null && !result.Success)
                {
                    continue;
                }

                // Kept traces slide forward over removed ones, and the tail is cut once after the
                // loop.
                if (keptCount != i)
                {
                    bundle.ThreadTraces[keptCount] = thread;
                }

                keptCount++;
            }

            if (keptCount < originalCount)
            {
                bundle.ThreadTraces.RemoveRange(keptCount, originalCount - keptCount);
            }
        }

        return SuccessResult;
    }
}
