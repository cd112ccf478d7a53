using System;
using System.Text.RegularExpressions;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

#nullable enable

namespace Elrolix.Agent.Transformers.AspNetCore.HttpDetails
{
    /*
            Underlying implementations that seem to trigger here.

            System.String System.UriComponents::String(this, System.Text.RegularExpressions.Regex)
            
            System.String Microsoft.AspNetCore.Connections.IPEndPointExtensions::ToString(this)
            
            System.String Microsoft.AspNetCore.Hosting.Server.ServerAddress::ToString()
            
            System.String Microsoft.AspNetCore.Http.HttpRequest::get_Scheme(this)
            
            System.Nullable`1[[System.String, System.Private.CoreLib, Version=8.0.0.0, Culture=neutral, PublicKeyToken=7cec85d7bea7798e]] Microsoft.AspNetCore.Http.HttpRequestHeaders::get_Host(this)
            
            System.String Microsoft.AspNetCore.Http.HttpRequest::get_PathBase(this)
            
            System.String Microsoft.AspNetCore.Http.HttpRequest::get_Path(this)
            
            System.String Microsoft.AspNetCore.Http.HttpRequest::get_QueryString(this)
         */
    public class HttpHostTransformer : IHttpDetailsTransformer
    {
        /// <summary>
        /// Null method info is treated as unhandled, so UpdateDetails returns before touching the
        /// call.
        /// </summary>
        public bool Handles(ProfiledMethodInfo methodInfo)
        {
            if (methodInfo is null)
            {
                return false;
            }
            
            if (methodInfo.ClassName == WellKnownHttpRelatedNames.AspNetCoreHostStringClassName && 
                methodInfo.MethodName == WellKnownHttpRelatedNames.AspNetCoreHostStringFromUriComponentMethodName)
            {
                return true;
            }

            if (methodInfo.ClassName == WellKnownHttpRelatedNames.KestrelHttpUtilitiesClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.KestrelIsHostHeaderValidMethodName)
            {
                return true;
            }

            if (methodInfo.ClassName == WellKnownHttpRelatedNames.HttpSys_NativeRequestContext_ClassName &&
                methodInfo.MethodName == WellKnownHttpRelatedNames.HttpSys_GetKnowHeaderHelper_MethodName)
            {
                return true;
            }

            return false;
        }
        
        /// <summary>
        /// Accepts only dotted names of letters, digits and inner hyphens, e.g. "api.example.com";
        /// a bare "localhost" or a name with a port does not match.
        /// </summary>
        private static readonly Regex HostMatch = new Regex("^[a-z0-9]+(-[a-z0-9]+)*(\\.[a-z0-9]+(-[a-z0-9]+)*)+$", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        
        public void UpdateDetails(HttpTraceDetails details, MethodPair method)
        {
            if (!Handles(method.MethodInfo))
            {
                return;
            }

            // Microsoft.AspNetCore.Connections.IPEndPointExtensions calls are tied to connections and are prevalent in console and serverless apps which causes
            // the frontend to display the incorrect host. We don't care what is provided as a positional argument, only if the request context header is already set.
            // This only works when configured to only output successful calls, the only calls that occur when running even against invalid has header(s)
            if (method.Call.ReturnValue?.ValueCount == 1) 
            {
                var host = (string?)method.Call.ReturnValue.GetValue(0);
                // This particular call shows up when you don't enough parameters on the path/domain
                //  White and black listed host filters in Microsoft.AspNetCore.HttpSys.Internal.RequestHeader.ToString
                // The underlying namespace uses an internal method but you can get at it via:
                // Microsoft.AspNetCore.HttpSys.Internal.RequestHeaders.GetKnowHeader with a RequestHeaderType.Host, it's also used by the request.Headers helper call which just wraps the two.
                //
                // https://sourcegraph.com/search?q=repo:dotnet/aspnetcore%24+%22case+LocalhostIndex%22&patternType=standard&case=sensitive&sm=1&groupBy=repo
                // The two invalid cases that mean you'll get localhost
                // - UnknownHost = 2,
                // - SuppliedIPAddress = 3,
                // https://github.com/dotnet/aspnetcore/blob/527b0efce6d114fc9b1e64f8f665034f57cd3163/src/Servers/HttpSys/src/RequestProcessing/RequestHeaders.cs#L214
                //
                // We want to ensure this value is not overwritten by other filters later on - we're gambling it's been formatted correctly by the way
                // SECOND BIG NOTE. This particular code behaves slightly different when consumed by something other than the native reverse proxy because all web browsers support Host xyz;
                // This means accesses outside the context of an aspnetcore server uses it's own short circuit behaviours, see below. I've added a band aid fix to it that doesn't remove it in all cases
                if (method.MethodInfo.MethodName == WellKnownHttpRelatedNames.HttpSys_GetKnowHeaderHelper_MethodName &&
                    host != null && HostMatch.IsMatch(host))
                {
                    details.Host = host;
                    return;
                }
                else if (method.MethodInfo.MethodName != WellKnownHttpRelatedNames.HttpSys_GetKnowHeaderHelper_MethodName) // Just set out reverse proxy set it all the time
                {
                    details.Host = host;
                    return;
                }
                // As this method is endemic to the runtime and used for other host based functions, it isn't necessarily correct to ignore the return value
                // We can do a best effort to validate correct names on
                // UnknownHost = 2, then return localhost, also returns suppied raw formatted as host/ip in UriHostHelper
                // SuppliedIPAddress = 3, then return localhost which where the original and unmodified value lie.
            }

            // This is the returning of the fall through for the earlier host set which shortcuts a few things
            if (method.Call.Arguments is { Count: 1 } && method.Call.Arguments[0].ValueCount == 1)
            {
                details.Host = (string?)method.Call.Arguments[0].GetValue(0);
            }
        }
    }
}
