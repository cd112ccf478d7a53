using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    /// <summary>
    /// When several root calls exist, folds them under the first as children and makes it the
    /// single entry point.
    /// </summary>
    public class ReparentEntryPointTailCalls : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            if (method.Call.IsTail && method.Call.ParentId == 0)
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            var entries = context.GetByParentId(0);
            // A single root needs no merging.
            if (entries == null || entries.Count <= 1)
            {
                return;
            }

            var firstEntry = entries[0];
            for (var i = 1; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Durations add up, e.g. roots lasting 40 and 15 give the first root 55.
                entry.Call.ParentId = firstEntry.Call.Id;
                firstEntry.Call.Duration += entry.Call.Duration;
            }

            firstEntry.Call.IsTail = false;
            context.Trace.SetEntryPoint(firstEntry.Call.Id, true);
            // Since a trace is closed by the first entry even if they were
            // called out of order we should reset the timings to the duration
            // of the first entry
            context.Trace.Duration = firstEntry.Call.Duration;
        }
    }
}
