/*
 * For Task.Run calls, correlates the scheduled task with the calling thread. This happens only
 * when the call has exactly two children: ExecutionContext.Capture followed by
 * Task.ScheduleAndStart. The Capture call and the ScheduleAndStart instance id go to the inherited
 * CorrelateFromContextCapture with the TaskRun style.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
    public class TaskRunExitCorrelation : ThreadExitBase
    {
        public override bool Handles(MethodPair method)
        {
            if (method.MethodInfo.ClassName == TaskClassName && method.MethodInfo.MethodName == RunMethodName)
                return true;

            return false;
        }

        public override void Transform(MethodPair method, ITransformerContext context)
        {
            var methodCalls = context.GetByParentId(((ProfiledCall)method.Call).Id);

            if(methodCalls is null)
            {
                return;
            }

            // Any other child count or order, such as three children or the two swapped, leaves
            // the call unchanged.
            if (methodCalls.Count == 2)
            {
                // See https://github.com/dotnet/runtime/blob/master/src/libraries/System.Private.CoreLib/src/System/Threading/Tasks/Task.cs

                if (methodCalls[0].MethodInfo.ClassName == ExecutionContextClassName &&
                    methodCalls[0].MethodInfo.MethodName == CaptureMethodName &&
                    methodCalls[1].MethodInfo.ClassName == TaskClassName &&
                    methodCalls[1].MethodInfo.MethodName == ScheduleAndStartMethodName)
                {
                    // The instance id of the ScheduleAndStart call is the id passed on for
                    // correlation.
                    CorrelateFromContextCapture(method, context, methodCalls[0], methodCalls[1].Call.InstanceId,
                        ThreadingStyle.TaskRun, true);
                }
            }
        }
    }
}
