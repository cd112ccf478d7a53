/*
 * Removes every frame whose class lies under the Microsoft.Owin. namespace.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanOwinFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Prefix test on ClassName only; the trailing dot keeps a class such as
            // Microsoft.OwinX out of the match.
            if (method.MethodInfo.ClassName.StartsWith("Microsoft.Owin."))
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
