/*
 * Removes idle-loop thread traces from a bundle and fails the bundle only if the primary slot
 * still holds an idle trace afterwards. A trace counts as idle when it has at most ten calls and
 * every method description belongs to a class under System.Threading. If the primary trace is
 * idle, the first non-idle thread trace is promoted to primary and leaves the thread list. The
 * remaining non-idle traces are compacted in place, keeping their order.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class ThreadIdleLoopFilter : IBundleFilter
{
    private const int MinimumCallLimit = 10;
    private static readonly IFilterResult SuccessResult = new FilterSuccessResult();

    public string Name => "Thread Idle Loop";

    public bool SaveDebugOutputOnFailure { get; }

    public IFilterResult Accept(DetailsBundle bundle)
    {
        var keepEntryPoint = !IsIdleLoop(bundle.PrimaryTrace);

        if (bundle.ThreadTraces != null)
        {
            var keptCount = 0;
            var originalCount = bundle.ThreadTraces.Count;

            for (var i = 0; i < originalCount; i++)
            {
                var trace = bundle.ThreadTraces[i];

                if (IsIdleLoop(trace))
                {
                    continue;
                }

                // The promoted trace is not written into the kept range, so it drops out of the
                // thread list. Later non-idle traces are kept normally.
                if (!keepEntryPoint)
                {
                    bundle.SetPrimaryTrace(trace);
                    keepEntryPoint = true;
                    continue;
                }

                if (keptCount != i)
                {
                    bundle.ThreadTraces[keptCount] = trace;
                }

                keptCount++;
            }

            if (keptCount < originalCount)
            {
                bundle.ThreadTraces.RemoveRange(keptCount, originalCount - keptCount);
            }
        }

        // Checked again after promotion, so the bundle fails only when no non-idle thread trace
        // was found.
        if (IsIdleLoop(bundle.PrimaryTrace))
        {
            IFilterResult result = new FilterFailureResult("Thread is in idle loop");
            return result;
        }

        return SuccessResult;
    }

    private bool IsIdleLoop(ITraceDetails trace)
    {
        // With ten or fewer calls and an empty Methods list, the loop finds nothing and the trace
        // counts as idle.
        if (trace.Calls.Count <= MinimumCallLimit)
        {
            foreach (var method in trace.Methods)
            {
                if (!method.ClassName.StartsWith("System.Threading.", StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return true;
        }

        return false;
    }
}
