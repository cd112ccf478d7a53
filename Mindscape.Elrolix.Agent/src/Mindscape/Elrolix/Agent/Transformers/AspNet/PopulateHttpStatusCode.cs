/*
 * Records the HTTP status code passed to any of three matched runtime methods on the bundle's
 * primary trace, so a code seen in a secondary trace still lands on the primary one; each matching
 * call overwrites the last.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNet
{
    public class PopulateHttpStatusCode : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            return (method.MethodInfo.ClassName == "System.Web.HttpResponse" && method.MethodInfo.MethodName == "set_StatusCode")
                   || (method.MethodInfo.ClassName == "System.Web.HttpResponse" && method.MethodInfo.MethodName == "SetStatusCode")
                   || (method.MethodInfo.ClassName == "System.Web.HttpRuntime" && method.MethodInfo.MethodName == "UpdatePerfCounters");
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // The code is read only when the call carries exactly one argument holding exactly one
            // value.
            if (method.Call.Arguments == null || method.Call.Arguments.Count != 1 || method.Call.Arguments[0].Values.Count != 1)
                return;
            if (!(context.ProcessingContext.Bundle.PrimaryTrace is HttpTraceDetails httpDetails))
                return;
            httpDetails.StatusCode = (int)method.Call.Arguments[0].Values[0];
        }
    }
}
