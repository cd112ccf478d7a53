/*
 * Relabels the trace's entry-point call with the Kestrel scoping label when a Kestrel system frame
 * is seen. Handles matches the Kestrel system-frame class, the runtime entry-point class, any
 * ResetTimeout method under the Kestrel server namespace, or ProcessRequestAsync on
 * HostingApplication. Transform returns early if the entry point already shows a scoping label.
 * Otherwise it adds a method info with an empty class name and the Kestrel scoping method name,
 * points the entry-point call's FunctionId at it, and sets that call's Source to PHP.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore
{
    public class ReplaceAspNetCoreKestrelSystemFrames : AspNetCoreBase, ITraceTransformer
    {
        private const string AspNetCoreHostingApplicationClassName = "Microsoft.AspNetCore.Hosting.HostingApplication";
        private const string ProcessRequestAsyncMethodName = "ProcessRequestAsync";

        public bool Handles(MethodPair method)
        {
            // ResetTimeout is matched by prefix, so any class under the Kestrel server namespace
            // counts.
            return (method.MethodInfo.ClassName == AspNetCoreKestrelSystemFrameClassName)
                || (method.MethodInfo.ClassName == AspNetCoreRuntimeEntryPointClassName)
                || (method.MethodInfo.MethodName == "ResetTimeout" && method.MethodInfo.ClassName.StartsWith("Microsoft.AspNetCore.Server.Kestrel."))
                || (method.MethodInfo.ClassName == AspNetCoreHostingApplicationClassName && method.MethodInfo.MethodName == ProcessRequestAsyncMethodName);
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            var entryPointMethod = context.Trace.FindMethodInfo(context.Trace.EntryPoint.FunctionId);
            // Once the entry point shows the scoping class or this Kestrel label, a later match does
            // nothing, so several matching frames in one trace yield one replacement.
            if (entryPointMethod != null && (entryPointMethod.ClassName == AspNetRequestScopingClassName || entryPointMethod.MethodName == AspNetCoreKestrelScopingMethodName))
            {
                return;
            }

            var scopedRuntimeEntryPoint = new ProfiledMethodInfo()
            {
                ClassName = string.Empty,
                MethodName = AspNetCoreKestrelScopingMethodName
            };

            context.Trace.Add(scopedRuntimeEntryPoint);
            
            // Reference comparison: when the matched call is itself the entry point, it is
            // relabelled directly; otherwise the trace's entry point is relabelled.
            if (context.Trace.EntryPoint == method.Call)
            {
                method.Call.FunctionId = scopedRuntimeEntryPoint.FunctionId;
                method.Call.Source = MethodCallSource.PHP;

                return;
            }


            context.Trace.EntryPoint.FunctionId = scopedRuntimeEntryPoint.FunctionId;
            context.Trace.EntryPoint.Source = MethodCallSource.PHP;
        }
    }
}
