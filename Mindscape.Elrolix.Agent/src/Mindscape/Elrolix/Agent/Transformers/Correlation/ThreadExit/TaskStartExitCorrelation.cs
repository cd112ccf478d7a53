/*
 * For Task.Start calls, scans the calls that share the Start call's parent, that is, its siblings
 * and the call itself. It keeps the last ExecutionContext.Capture seen before the first
 * Task.ScheduleAndStart. It then correlates that capture and the ScheduleAndStart instance id with
 * the TaskRun style.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
    public class TaskStartExitCorrelation : ThreadExitBase
    {
        public override bool Handles(MethodPair method)
        {
            if (method.MethodInfo.ClassName == TaskClassName && method.MethodInfo.MethodName == StartMethodName)
                return true;

            return false;
        }

        public override void Transform(MethodPair method, ITransformerContext context)
        {
            var methodCalls = context.GetByParentId(((ProfiledCall)method.Call).ParentId);

            if(methodCalls is null)
            {
                return;
            }

            MethodPair contextCapture = null;
            ulong taskId = 0;

            // Order matters: a Capture that comes after the first ScheduleAndStart is never seen,
            // because the loop breaks there.
            foreach (var methodCall in methodCalls)
            {
                // See https://referencesource.microsoft.com/#mscorlib/system/threading/Tasks/Task.cs
                if (methodCall.MethodInfo.ClassName == ExecutionContextClassName &&
                    methodCall.MethodInfo.MethodName == CaptureMethodName)
                {
                    contextCapture = methodCall;
                }
                else if (methodCall.MethodInfo.ClassName == TaskClassName &&
                    methodCall.MethodInfo.MethodName == ScheduleAndStartMethodName)
                {
                    taskId = methodCall.Call.InstanceId;
                    break;
                }
            }

            // No capture, or a zero instance id, leaves the trace untouched.
            if (contextCapture is not null && taskId > 0)
            {
                CorrelateFromContextCapture(method, context, contextCapture, taskId, ThreadingStyle.TaskRun, true);
            }
        }
    }
}
