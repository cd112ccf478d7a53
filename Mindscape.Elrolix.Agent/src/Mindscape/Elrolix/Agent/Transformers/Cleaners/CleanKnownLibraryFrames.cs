/*
 * Removes every frame whose class name starts with the Elasticsearch.Net. namespace, with no other
 * condition.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanKnownLibraryFrames : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Ordinal comparison, so the prefix must match case for case.
            if (method.MethodInfo.ClassName.StartsWith("Elasticsearch.Net.", StringComparison.Ordinal))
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
