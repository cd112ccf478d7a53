/*
 * A holder of const strings only. Being const, the values are compiled into each assembly that
 * reads them, so changing one needs those assemblies rebuilt. Class names are namespace-qualified
 * type names; method names are runtime member names, so property accessors appear as get_ and set_
 * members.
 */
namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;

/// <summary>
/// Class, method and argument names of the ASP.NET Core, Kestrel, IIS, HttpSys and HttpClient
/// calls that the HTTP detail transformers and the routing tables match on.
/// </summary>
public static class WellKnownHttpRelatedNames
{
    /// <summary>
    /// Each class name must match the runtime type's full namespace exactly; Http2Connection sits
    /// under Internal.Http2, while Http1Connection and HttpProtocol sit under Internal.Http.
    /// </summary>
    public const string AspNetCoreHostStringClassName = "Microsoft.AspNetCore.Http.HostString";
    public const string HttpClientClassName = "System.Net.Http.HttpClient";
    public const string IISHttpContextClassName = "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext";
    public const string KestrelHttp1ConnectionClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.Http1Connection";
    public const string KestrelHttp2ConnectionClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http2.Http2Connection";
    public const string KestrelHttpProtocolClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol";
    public const string KestrelHttpUtilitiesClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.HttpUtilities";
    public const string HttpSys_NativeRequestContext_ClassName = "Microsoft.AspNetCore.HttpSys.Internal.NativeRequestContext";

    /// <summary>
    /// These are bare method names without their owning class, which the class constants above
    /// supply.
    /// </summary>
    public const string HttpSys_GetKnowHeaderHelper_MethodName = "GetKnownHeader";
    public const string AspNetCoreHostStringFromUriComponentMethodName = "FromUriComponent";
    /// <summary>
    /// GetScheme_MethodName and HttpFeatureGetSchemeMethodName hold the same string, get_Scheme,
    /// the runtime name of a Scheme property getter; SetScheme is an ordinary method name, unlike
    /// set_Scheme below.
    /// </summary>
    public const string GetScheme_MethodName = "get_Scheme";
    public const string SetScheme_MethodName = "SetScheme";
    public const string HttpClientPrepareRequestMessageMethodName = "PrepareRequestMessage";
    public const string HttpConnectionStartLineMethodName = "OnStartLine";

    /// <summary>
    /// The get_ and set_ prefixes are the names C# gives property accessors, so these match
    /// property reads and writes rather than ordinary methods.
    /// </summary>
    public const string HttpFeatureGetMethodMethodName = "get_Method";
    public const string HttpFeatureGetPathMethodName = "get_Path";
    public const string HttpFeatureGetSchemeMethodName = "get_Scheme";
    public const string HttpFeatureGetStatusCodeMethodName = "get_StatusCode";
    public const string HttpFeatureSetSchemeMethodName = "set_Scheme";

    public const string IISHttpContextGetOriginalPathMethodName = "GetOriginalPath";
    public const string SetErrorResponseHeadersMethodName = "SetErrorResponseHeaders";

    // Kestrel's HttpProtocol implements the request feature explicitly, so its accessors carry the
    // interface name.
    public const string KestrelGetMethodMethodName = "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Method";
    public const string KestrelGetPathMethodName = "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.get_Path";
    public const string KestrelSetMethodMethodName = "Microsoft.AspNetCore.Http.Features.IHttpRequestFeature.set_Method";
    /// <summary>
    /// Unlike the three names above it, this one carries no interface prefix.
    /// </summary>
    public const string KestrelIsHostHeaderValidMethodName = "IsHostHeaderValid";

    // Arguments of the connection start line.
    public const string HttpMethodArgumentName = "method";
    public const string HttpPathArgumentName = "path";
}
