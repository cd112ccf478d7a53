/*
 * Summarizes one thread's trace for the listing: thread id, sequence number, call count and a
 * readable entry point looked up in the trace's own method table.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Services.DebugModules
{
    public class ActiveTraceThreadDetails
    {
        public ActiveTraceThreadDetails()
        {
        }

        public ActiveTraceThreadDetails(TraceDetails trace)
        {
            ThreadId = trace.ThreadId;
            SequenceNo = trace.SequenceNo;
            // A null entry point becomes the literal "<null>"; otherwise the result reads
            // Class::Method, e.g. Foo::Bar.
            Entrypoint = trace.EntryPoint == null ? "<null>" : ResolveMethod(trace, trace.EntryPoint);
            CallCount = trace.Calls.Count;
        }

        private string ResolveMethod(TraceDetails trace, ProfiledMethodCall call)
        {
            // Non-positive function ids are reported as invalid without a lookup.
            if (call.FunctionId <= 0) return "Invalid function";

            // SingleOrDefault throws InvalidOperationException if two methods share the id, which
            // the listing turns into its "in flux" message.
            var std = trace.Methods.SingleOrDefault(m => m.FunctionId == call.FunctionId);
            if (std == null) return "Unknown function";
            return $"{std.ClassName}::{std.MethodName}";
        }

        public int ThreadId { get; set; }
        public int SequenceNo { get; set; }
        public string Entrypoint { get; set; }
        public int CallCount { get; set; }
    }
}
