/*
 * Stretches the primary trace's duration so it reaches the end of a secondary trace's entry point,
 * measured from the primary entry point's start.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNet
{
    public class PopulateRequestDuration : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == "System.Web.HttpRuntime" && method.MethodInfo.MethodName == "FinishPipelineRequest";
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            if (context.Trace != context.ProcessingContext.Bundle.PrimaryTrace)
            {
                // Example: the primary starts at 1000 with duration 500 and the secondary entry
                // starts at 1300 lasting 400, so 1300 - 1000 + 400 = 700 replaces 500.
                var duration = context.Trace.EntryPoint.Timestamp - context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Timestamp + context.Trace.EntryPoint.Duration;
                if (duration > context.ProcessingContext.Bundle.PrimaryTrace.Duration)
                    context.ProcessingContext.Bundle.PrimaryTrace.Duration = duration;
            }
        }
    }
}
