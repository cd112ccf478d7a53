/*
 * Removes ASP.NET Core server and hosting frames. These are anything under the Kestrel HTTP
 * namespaces (both layouts), Kestrel infrastructure or the IIS server namespace, plus the hosting
 * application, HostString and MVC controller action invoker classes.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class RemoveAspNetCoreInspectionFrames : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // A null method or MethodInfo returns false; namespaces match by prefix, while the
            // three classes need an exact name.
            return method != null &&
                   method.MethodInfo !=  null &&
                   (method.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) ||
                    method.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace) ||
                    method.MethodInfo.ClassName.StartsWith(AspNetCoreKestrelInfrastructureNamespace) ||
                    method.MethodInfo.ClassName.StartsWith(AspNetCoreIISNamespace) ||
                    method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName ||
                    method.MethodInfo.ClassName == AspNetCoreHostStringClassName ||
                    method.MethodInfo.ClassName == AspNetCoreControllerActionInvokerClassName);
        }


        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
