/*
 * Removes every frame from the classic System.Web. namespace.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class RemoveAspNetInspectionFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Ordinal, case-sensitive prefix test on ClassName only.
            return method.MethodInfo.ClassName.StartsWith("System.Web.", StringComparison.Ordinal);
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
