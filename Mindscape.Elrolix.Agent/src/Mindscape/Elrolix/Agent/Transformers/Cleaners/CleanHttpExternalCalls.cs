/*
 * Drops every frame whose class is one of four HTTP request or client types, removing it from the
 * trace without further checks.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanHttpExternalCalls : HttpExternalCallBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Exact class-name equality; two names come from HttpExternalCallBase, one from
            // WellKnownHttpRelatedNames, and one is written inline.
            return method.MethodInfo.ClassName == HttpRequestCreatorClassName ||
                   method.MethodInfo.ClassName == HttpRequestClassName ||
                   method.MethodInfo.ClassName == WellKnownHttpRelatedNames.HttpClientClassName ||
                   method.MethodInfo.ClassName == "System.Net.Http.HttpRequestMessage";
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
