/*
 * Holds ASP.NET Core type and namespace names as internal constants for the transformers that
 * derive from it, such as the frame remover that drops Kestrel, IIS, hosting, host-string and MVC
 * invoker frames. Names ending in a dot are namespace prefixes for StartsWith tests. The others
 * are full class names or display labels, compared whole.
 */
namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    public abstract class AspNetCoreBase
    {
        internal const string AspNetCoreKestrelSystemFrameClassName = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.LoggingThreadPool";
        internal const string AspNetCoreRuntimeEntryPointClassName = "Microsoft.AspNetCore.Hosting.Internal.HostingApplication";
        internal const string AspNetCoreKestrelScopingMethodName = "ASP.NET Core (Kestrel) Request Scope";
        internal const string AspNetRequestScopingClassName = "%ASP.NET.Request.Scope%";

        internal const string AspNetCoreIISNamespace = "Microsoft.AspNetCore.Server.IIS.Core.";
        internal const string AspNetCoreIISEntryPointClassName = "Microsoft.AspNetCore.Server.IIS.Core.IISHttpServer";
        internal const string AspNetCoreIISEntryPointMethodName = "HandleRequest:[AsyncStateMachine]";
        internal const string AspNetCoreIISScopingMethodName = "ASP.NET Core (IIS) Request Scope";

        internal const string AspNetCoreHostStringClassName = "Microsoft.AspNetCore.Http.HostString";

        /// <summary>
        /// Kestrel's HTTP namespace with and without the Core segment; both prefixes are checked so
        /// frames from either layout are matched.
        /// </summary>
        internal const string AspNetCoreVer1KestrelHttpNamespace = "Microsoft.AspNetCore.Server.Kestrel.Internal.Http.";
        internal const string AspNetCoreVer2KestrelHttpNamespace = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.";
        internal const string AspNetCoreKestrelInfrastructureNamespace = "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Infrastructure.";
        internal const string AspNetCoreControllerActionInvokerClassName = "Microsoft.AspNetCore.Mvc.Infrastructure.ControllerActionInvoker";
    }
}
