/*
 * Holds the type and member names used to find OWIN hosting, request and response code by name.
 */
namespace Elrolix.Agent.Core.Transformers.Base
{
    public static class OwinMethodNames
    {
        public const string OwinHttpListenerClassName = "Microsoft.Owin.Host.HttpListener.OwinHttpListener";
        /// <summary>
        /// The method looked up on the OWIN HttpListener class as the request entry point.
        /// </summary>
        public const string OwinHttpListenerEntryPointMethodName = "StartProcessingRequest";

        public const string OwinRequestClassName = "Microsoft.Owin.OwinRequest";
        public const string OwinResponseClassName = "Microsoft.Owin.OwinResponse";
        public const string OwinPathStringClassName = "Microsoft.Owin.PathString";
        public const string OwinHostStringClassName = "Microsoft.Owin.HostString";

        /// <summary>
        /// Property accessors are matched by their get_ and set_ method names, not by the property
        /// names.
        /// </summary>
        public const string OwinGetRequestVerbMethodName = "get_Method";
        public const string OwinGetRequestSchemeMethodName = "get_Scheme";
        public const string OwinGetRequestPathMethodName = "get_Path";
        public const string OwinSetResponseStatusCodeMethodName = "set_StatusCode";

        /// <summary>
        /// Holds a label with spaces rather than a member identifier.
        /// </summary>
        public const string OwinRequestScopeMethodName = "OWIN Request Scope";
    }
}
