/*
 * Fills the response status code of an HTTP trace from profiled status-code getters and from the
 * IIS error-header method. Handles picks the relevant calls, and UpdateDetails copies the captured
 * integer into details.StatusCode, so each handled call overwrites the one before.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

#nullable enable

namespace Elrolix.Agent.Transformers.AspNetCore.HttpDetails
{
    public class HttpStatusCodeTransformer : IHttpDetailsTransformer
    {
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            if (methodInfo is null)
            {
                return false;
            }
            
            // Matched by method name alone, so a method of that name on any class qualifies.
            if (methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetStatusCodeMethodName)
            {
                return true;
            }
            
            if (methodInfo.ClassName == WellKnownHttpRelatedNames.IISHttpContextClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.SetErrorResponseHeadersMethodName)
            {
                return true;
            }

            return false;
        }

        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            // System.Void Microsoft.AspNetCore.Http.Features.HttpResponseFeature::set_StatusCode(this, System.Int32)
            
            //System.Int32 Microsoft.AspNetCore.Http.Features.HttpResponseFeature::get_StatusCode(this)
            
            // System.Void Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::SetErrorResponseHeaders(statusCode)
            if (!Handles(method.MethodInfo))
            {
                return;
            }

            // A getter's return value comes first; otherwise a call with exactly one single-valued
            // argument supplies the status, and any other call leaves StatusCode unchanged.
            if (method.Call.ReturnValue?.ValueCount == 1)
            {
                details.StatusCode = (int)method.Call.ReturnValue.GetValue(0);
                return;
            }

            if (method.Call.Arguments is { Count: 1 } && method.Call.Arguments[0].ValueCount == 1)
            {
                details.StatusCode = (int)method.Call.Arguments[0].GetValue(0);
            }
        }
    }
}
