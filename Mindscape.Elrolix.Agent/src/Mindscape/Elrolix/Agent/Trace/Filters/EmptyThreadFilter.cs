/*
 * Drops thread traces whose only live call is a ProfiledMethodCall from
 * MethodCallSource.BackgroundReplicator, and removes the ProfiledThreadCall entries for that
 * thread id from every trace in bundle.Traces. Both lists are compacted in place: kept items slide
 * down to destinationIndex in their original order, and the leftover tail goes in one RemoveRange.
 * Accept always returns null, so the bundle itself is never rejected.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public class EmptyThreadFilter : IBundleFilter
    {
        #region Public Properties

        public string Name => "Remove Empty Threads";
        public bool SaveDebugOutputOnFailure => false;

        #endregion

        public IFilterResult Accept(DetailsBundle bundle)
        {
            int destinationIndex = 0;
            int count = bundle.ThreadTraces.Count;

            for (int sourceIndex = 0; sourceIndex < count; sourceIndex++)
            {
                var trace = bundle.ThreadTraces[sourceIndex];

                // Remove threads with only one call that was a "background" operation
                // Along with the associated thread calls on their parent traces
                ProfiledCall single = null;
                var callCount = 0;
                foreach (var call in trace.Calls)
                {
                    if (call.Removed)
                    {
                        continue;
                    }

                    single = call;

                    // Counting stops at the second live call, so only "exactly one" versus "more"
                    // matters; calls marked Removed are skipped, so [removed, A, removed] counts
                    // as one with single set to A.
                    if (++callCount > 1)
                    {
                        break;
                    }
                }

                if (callCount == 1 && single is ProfiledMethodCall methodCall && methodCall.Source == MethodCallSource.BackgroundReplicator)
                {
                    foreach (var otherTrace in bundle.Traces)
                    {
                        RemoveThreadCalls(otherTrace, trace.ThreadId);
                    }

                    // Skipping the increment of destinationIndex is what drops this thread trace;
                    // later kept traces overwrite its slot.
                    continue;
                }

                if (destinationIndex != sourceIndex)
                {
                    bundle.ThreadTraces[destinationIndex] = trace;
                }

                destinationIndex++;
            }

            if (destinationIndex < count)
            {
                bundle.ThreadTraces.RemoveRange(destinationIndex, count - destinationIndex);
            }

            // Always accept
            return null;
        }

        private static void RemoveThreadCalls(ITraceDetails trace, int threadId)
        {
            // Example for threadId 7: calls [M, T7, M2] keep M at 0, move M2 to 1, then
            // RemoveRange(2, 1) cuts the stale tail.
            int destinationIndex = 0;
            int count = trace.Calls.Count;

            for (int sourceIndex = 0; sourceIndex < count; sourceIndex++)
            {
                var call0 = trace.Calls[sourceIndex];
                if (!(call0 is ProfiledThreadCall call) || call.ThreadId != threadId)
                {
                    if (destinationIndex != sourceIndex)
                    {
                        trace.Calls[destinationIndex] = call0;
                    }

                    destinationIndex++;
                }
            }

            if (destinationIndex < count)
            {
                trace.Calls.RemoveRange(destinationIndex, count - destinationIndex);
            }
        }
    }
}
