/*
 * On .NET Core processes only, correlates Task.AddTaskContinuation calls with the thread that will
 * later run them. It walks backward by call id to the nearest ExecutionContext.Capture. That
 * capture and the continuation's instance id then go to the inherited CorrelateFromContextCapture
 * with the TaskContinuation style. Calls whose parent is a StandardTaskContinuation are skipped.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
    public class DotNetCoreTaskContinuationExitCorrelation : ThreadExitBase
    {
        public override bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName == TaskClassName &&
                   method.MethodInfo.MethodName == AddTaskContinuationMethodName;
        }

        public override void Transform(MethodPair method, ITransformerContext context)
        {
            // Traces from other process types are returned unchanged.
            if (context.ProcessingContext.Bundle.ProcessType != ProcessType.DotNetCore)
                return;

            var parent = context.GetById(((ProfiledCall)method.Call).ParentId);

            if (parent?.MethodInfo?.ClassName == StandardTaskContinuationClassName)
            {
                return;
            }

            ulong continuationId = 0;
            var contextCapture = GetParentContextCapture(context, ((ProfiledCall)method.Call).Id);

            if (contextCapture is null)
            {
                return;
            }

            continuationId = method.Call.InstanceId;

            // An instance id of 0 yields no correlation.
            if (continuationId > 0)
            {
                CorrelateFromContextCapture(method, context, contextCapture, continuationId,
                    ThreadingStyle.TaskContinuation, true, 0);
            }
        }

        /// <summary>
        /// Tries ids startFromCallId - 1, - 2 and so on until GetById returns null. Example: from
        /// call 50 it checks 49, then 48, and so on, returning the first ExecutionContext.Capture
        /// it finds. A gap in ids ends the search with null, and any earlier call counts, not just
        /// ancestors.
        /// </summary>
        private MethodPair GetParentContextCapture(ITransformerContext context, int startFromCallId)
        {
            MethodPair contextCapture = null;
            MethodPair parent = null;
            int idx = 1;

            while ((parent = context.GetById(startFromCallId - idx)) is not null)
            {
                if (parent.MethodInfo.ClassName == ExecutionContextClassName &&
                    parent.MethodInfo.MethodName == CaptureMethodName)
                {
                    contextCapture = parent;
                    break;
                }

                idx++;
            }

            return contextCapture;
        }
    }
}
