/*
 * Removes Microsoft.AspNetCore. and System. frames, but only those reported by the CLR host
 * source.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanSystemFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Frames with the same class names from the profiler, sampler or hooks pass through
            // untouched here.
            if (method.Call.Source == MethodCallSource.ClrHost)
            {
                if (method.MethodInfo.ClassName.StartsWith("Microsoft.AspNetCore.") ||
                    method.MethodInfo.ClassName.StartsWith("System."))
                {
                    return true;
                }
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
