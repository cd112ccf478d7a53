/*
 * Strips from a trace every ProfiledExceptionCall whose ExceptionId is -1, compacting the call
 * list in place so the remaining calls keep their order, and always returns null so the trace is
 * never rejected.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public class InvalidCallFilter : TraceFilterBase, IBundleFilter
    {
        #region Public Properties

        public string Name => "Remove Invalid Calls";

        #endregion

        public override IFilterResult Accept(ITraceDetails trace)
        {
            int destinationIndex = 0;
            int count = trace.Calls.Count;

            for (int sourceIndex = 0; sourceIndex < count; sourceIndex++)
            {
                var call0 = trace.Calls[sourceIndex];
                // A call is kept if it is not an exception call or has an id other than -1; for
                // [M, E(-1), E(3)], M stays, E(3) moves to index 1 and one tail slot is removed.
                if (!(call0 is ProfiledExceptionCall call) || call.ExceptionId != -1)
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

            // Never filter anything out, we just want to ensure invalid exception calls are removed
            return null;
        }
    }
}
