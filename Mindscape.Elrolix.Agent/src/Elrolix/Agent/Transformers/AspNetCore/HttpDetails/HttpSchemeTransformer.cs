/*
 * Fills the URL scheme of an HTTP trace from profiled calls to scheme getters and setters and to
 * IIS or Kestrel scheme methods. Handles decides whether a call is relevant, and UpdateDetails
 * copies the value into details.Scheme, so the last handled call wins.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

#nullable enable

namespace Elrolix.Agent.Transformers.AspNetCore.HttpDetails
{
    public class HttpSchemeTransformer : IHttpDetailsTransformer
    {
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            // System.String Microsoft.AspNetCore.Http.HttpRequest::get_Scheme(this)
            
            //System.String Microsoft.AspNetCore.Http.Features.HttpRequestFeature::get_Scheme(this)

            //System.Void Microsoft.AspNetCore.Http.Features.HttpRequestFeature::set_Scheme(this, System.String)
            //System.Void Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::SetScheme(scheme)
            //System.Void Microsoft.AspNetCore.Server.Kestrel.Core.Internal.HttpProtocol::set_Scheme(this, System.String) 

            if (methodInfo is null)
            {
                return false;
            }
            
            // The feature getter and setter names are matched on any class, so both request and
            // feature types qualify.
            if (methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureGetSchemeMethodName)
            {
                return true;
            }
            
            if (methodInfo.MethodName == WellKnownHttpRelatedNames.HttpFeatureSetSchemeMethodName)
            {
                return true;
            }

            if (methodInfo.ClassName == WellKnownHttpRelatedNames.IISHttpContextClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.SetScheme_MethodName)
            {
                return true;
            }

            if (methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttpProtocolClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.GetScheme_MethodName)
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

            // A getter's return value is preferred; otherwise a call with one single-valued
            // argument, such as a setter or SetScheme, supplies the scheme. A call with neither
            // leaves Scheme unchanged.
            if (method.Call.ReturnValue?.ValueCount == 1)
            {
                details.Scheme = (string?)method.Call.ReturnValue.GetValue(0);
                return;
            }
            
            if (method.Call.Arguments is { Count: 1 } && method.Call.Arguments[0].ValueCount == 1)
            {
                details.Scheme = (string?)method.Call.Arguments[0].GetValue(0);
            }
        }
    }
}
