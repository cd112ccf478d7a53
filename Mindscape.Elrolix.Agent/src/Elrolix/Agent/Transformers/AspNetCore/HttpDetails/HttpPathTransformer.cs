/*
 * Fills the request path of an HTTP trace from profiled calls to path getters and to IIS or
 * Kestrel path methods. Handles decides whether a captured call is relevant, and UpdateDetails
 * reads the path from it. Each handled call overwrites Path, so the last one processed wins.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

#nullable enable

namespace Elrolix.Agent.Transformers.AspNetCore.HttpDetails
{
    public class HttpPathTransformer : IHttpDetailsTransformer
    {
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            //System.String Microsoft.AspNetCore.Http.HttpRequest::get_Path(this)
            
            //System.String Microsoft.AspNetCore.Http.Features.BodyControlFeature::get_Path(this)
            //System.String Microsoft.AspNetCore.Http.Features.HttpRequestFeature::get_Path(this)
            
            //System.String Microsoft.AspNetCore.Http.Features.HttpRequestFeature::set_Path(this, System.String)
            
            // IIS Path handling is different from the HttpRequest namespace.
            //System.Void Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::SetRequestPath( path)  - can be false if rejected by IIS base on spaces on before the question mark.
            if (methodInfo is null)
            {
                return false;
            }
            
            if (methodInfo.ClassName == WellKnownHttpRelatedNames.IISHttpContextClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.IISHttpContextGetOriginalPathMethodName)
            {
                return true;
            }

            if (methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttpProtocolClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.KestrelGetPathMethodName)
            {
                return true;
            }

            // Matched by method name alone, so a method of that name on any class is accepted.
            if (methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetPathMethodName)
            {
                return true;
            }

            return false;
        }

        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            if (!Handles(method.MethodInfo))
            {
                return;
            }

            // A captured return value, as from a getter, takes precedence; otherwise a call with
            // exactly one single-valued argument, as from a setter, supplies the path. A call with
            // neither leaves Path unchanged.
            if (method.Call.ReturnValue != null &&
                method.Call.ReturnValue.ValueCount == 1)
            {
                details.Path = (string?)method.Call.ReturnValue.GetValue(0);
                return;
            }

            if (method.Call.Arguments is { Count: 1 } && method.Call.Arguments[0].ValueCount == 1)
            {
                details.Path = (string?)method.Call.Arguments[0].GetValue(0);
            }
        }
    }
}
