/*
 * Handles the StandardTaskContinuation constructor and Run calls. For the constructor, the calls
 * around it must sit at fixed id offsets; the task pointer from its argument is then correlated
 * through the preceding ExecutionContext.Capture. For Run, when the first child is
 * Task.ScheduleAndStart, any exit point already in the shared list with the same continuation and
 * callback ids is replaced. The new one keeps the old point's execution context id and adds the
 * task id.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
    public class DotNetFrameworkTaskContinuationExitCorrelation : ThreadExitBase
    {
        public override bool Handles(MethodPair method)
        {
            if (method.MethodInfo.ClassName == StandardTaskContinuationClassName)
            {
                if (method.MethodInfo.MethodName == ConstructorMethodName || method.MethodInfo.MethodName == RunMethodName)
                    return true;
            }

            return false;
        }

        public override void Transform(MethodPair method, ITransformerContext context)
        {
            if (method.MethodInfo.ClassName == StandardTaskContinuationClassName)
            {
                if (method.MethodInfo.MethodName == ConstructorMethodName)
                {
                    CorrelateFromTaskContinuation(method, context);
                }
                else if (method.MethodInfo.MethodName == RunMethodName)
                {
                    CorrelateFromTaskContinuationRun(method, context);
                }
            }
        }

        private void CorrelateFromTaskContinuation(MethodPair method, ITransformerContext context)
        {
            ulong taskId = 0;
            ulong continuationId = 0;

            // Example: a constructor with id 40 needs id 38 to be ExecutionContext.Capture and id
            // 41 to be Task.AddTaskContinuation. Any other layout returns without correlating.
            var contextCapture = context.GetById(((ProfiledCall)method.Call).Id - 2);
            var addTaskContinuation = context.GetById(((ProfiledCall)method.Call).Id + 1);

            if (contextCapture?.MethodInfo?.ClassName != ExecutionContextClassName ||
                contextCapture.MethodInfo.MethodName != CaptureMethodName)
            {
                return;
            }

            if (addTaskContinuation?.MethodInfo?.ClassName != TaskClassName ||
                addTaskContinuation.MethodInfo.MethodName != AddTaskContinuationMethodName)
            {
                return;
            }

            // Ids are read only when there is exactly one argument. That argument's first value is
            // read as a pointer id, so it must hold at least one value.
            if (method.Call.Arguments != null && method.Call.Arguments.Count == 1)
            {
                continuationId = method.Call.InstanceId;
                taskId = method.Call.Arguments[0].Values[0].ToPointerId();
            }

            // A task id of 0, from a missing argument or a zero pointer, skips correlation. The
            // continuation id goes along as the last argument.
            if (taskId > 0)
            {
                CorrelateFromContextCapture(method, context, contextCapture, taskId,
                    ThreadingStyle.TaskContinuation, true, continuationId);
            }
        }

        private void CorrelateFromTaskContinuationRun(MethodPair method, ITransformerContext context)
        {
            var methodCalls = context.GetByParentId(((ProfiledCall)method.Call).Id);

            if (methodCalls == null || methodCalls.Count == 0)
            {
                return;
            }

            // Only the first child is checked, so ScheduleAndStart must be the first call Run
            // makes.
            if (methodCalls[0].MethodInfo.ClassName == TaskClassName &&
                methodCalls[0].MethodInfo.MethodName == ScheduleAndStartMethodName)
            {
                ulong taskId = 0;
                ulong contextCaptureId = 0;
                ulong continuationId = method.Call.InstanceId;
                ulong callbackId = methodCalls[0].Call.InstanceId;

                // A match needs both the continuation id and the callback id to agree.
                var threadExitPoint = context.ProcessingContext.ThreadExitPoints.FirstOrDefault(x =>
                    x.ContinuationId == continuationId && x.CallbackId == callbackId);

                if (threadExitPoint is not null)
                {
                    // Without a match, the context capture id stays 0 and the new exit point is
                    // still added.
                    contextCaptureId = threadExitPoint.ExecutionContextId;
                    // Removing the old point from both the trace and the shared list leaves only
                    // the replacement added below.
                    context.Trace.Remove((ProfiledCall)threadExitPoint);
                    context.ProcessingContext.ThreadExitPoints.Remove(threadExitPoint);
                }

                if (method.Call.Arguments != null && method.Call.Arguments.Count > 0)
                {
                    // Needs at least one argument holding at least one value.
                    taskId = method.Call.Arguments[0].Values[0].ToPointerId();
                }

                AddThreadExitPoint(method, context, contextCaptureId,
                    callbackId,
                    ThreadingStyle.TaskContinuation, true, continuationId, taskId);
            }
        }
    }
}
