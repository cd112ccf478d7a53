/*
 * Relabels the trace's entry-point call as the request-scoping frame when an IIS-hosted ASP.NET
 * Core request-handling frame is seen. Handles matches the HandleRequest state machine on the IIS
 * entry-point class or the IIS HTTP context class, or any method containing ProcessRequestAsync on
 * the generic IIS HTTP context. Transform first checks whether the entry point already shows the
 * scoping class, so only the first matching frame in a trace makes a change. It then adds a new
 * method info carrying the scoping class and IIS scoping method name, points the entry-point
 * call's FunctionId at it, and sets that call's Source to PHP.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore
{
    public class ReplaceAspNetCoreIISSystemFrames : AspNetCoreBase, ITraceTransformer
    {
        private const string IisHttpContextClassName = "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext";
        private const string IisHttpContextOfTClassName = "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1";
        private const string HandleRequestAsyncStateMachineMethodName = "HandleRequest:[AsyncStateMachine]";

        public bool Handles(MethodPair method)
        {
            return (method.MethodInfo.ClassName == AspNetCoreIISEntryPointClassName && method.MethodInfo.MethodName == HandleRequestAsyncStateMachineMethodName)
                || (method.MethodInfo.ClassName == IisHttpContextClassName && method.MethodInfo.MethodName == HandleRequestAsyncStateMachineMethodName)
                || (method.MethodInfo.ClassName == IisHttpContextOfTClassName && method.MethodInfo.MethodName.Contains("ProcessRequestAsync"));
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            var entryPointMethod = context.Trace.FindMethodInfo(context.Trace.EntryPoint.FunctionId);
            // This guard makes repeated matches in one trace harmless, because after the first
            // relabel the entry point resolves to the scoping class.
            if (entryPointMethod != null && entryPointMethod.ClassName == AspNetRequestScopingClassName)
            {
                return;
            }

            var scopedRuntimeEntryPoint = new ProfiledMethodInfo()
            {
                ClassName = AspNetRequestScopingClassName,
                MethodName = AspNetCoreIISScopingMethodName
            };

            // The new method info is added to the trace before its FunctionId is copied onto a
            // call.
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
