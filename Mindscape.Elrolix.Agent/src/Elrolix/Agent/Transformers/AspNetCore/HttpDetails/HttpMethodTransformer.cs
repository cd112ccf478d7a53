using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

#nullable enable

namespace Elrolix.Agent.Transformers.AspNetCore.HttpDetails
{
    /// <summary>
    /// Sets the request method (verb) from the feature getter or Kestrel's request feature calls.
    /// </summary>
    public class HttpMethodTransformer : IHttpDetailsTransformer
    {
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            //System.String Microsoft.AspNetCore.Http.Features.HttpRequestFeature::get_Method(this)

            //System.String Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol::Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Method(this)
            //System.Void Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol::Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.set_Method(this, System.String)
            if (methodInfo is null)
            {
                return false;
            }

            // Matches on method name alone, so any class with the feature getter is handled.
            if (methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetMethodMethodName)
            {
                return true;
            }

            return methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttpProtocolClassName &&
                   (methodInfo.MethodName == WellKnownHttpRelatedNames.KestrelGetMethodMethodName ||
                    methodInfo.MethodName == WellKnownHttpRelatedNames.KestrelSetMethodMethodName);
        }

        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            if (!Handles(method.MethodInfo))
            {
                return;
            }

            // A single return value wins; otherwise one single-valued argument is used, as for
            // the setter.
            if (method.Call.ReturnValue?.ValueCount == 1)
            {
                details.Verb = (string?)method.Call.ReturnValue.GetValue(0);
                return;
            }

            if (method.Call.Arguments is { Count: 1 } && method.Call.Arguments[0].ValueCount == 1)
            {
                details.Verb = (string?)method.Call.Arguments[0].GetValue(0);
            }
        }
    }
}
