/*
 * Follows async state machines across MoveNext calls. For each MoveNext call that carries both an
 * AsyncTaskId and an AsyncState argument, it keeps one AsyncStateCapture per state machine
 * instance id in the shared processing context. Each call records the current state, the thread it
 * ran on and any nonzero task id in that capture. When the state is -1, CaptureStartingTask also
 * adds the task pointer returned by the first async-state-machine-attributed child call, then
 * removes that child from the trace.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation
{
    public class AsyncStateCorrelation : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            if (method.IsAsyncMoveNext())
                return true;

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            // Both stay null until their argument is seen, and the loop stops as soon as both have
            // been read.
            ulong? taskId = null;
            int? state = null;

            foreach (var argument in method.Call.Arguments)
            {
                if (argument.Name == "AsyncTaskId" && argument.Values.Count > 0)
                {
                    // The first value must be boxed as a ulong (and the state below as an int), or
                    // the unboxing cast throws.
                    taskId = (ulong)argument.Values[0];
                }

                if (argument.Name == "AsyncState" && argument.Values.Count > 0)
                {
                    state = (int)argument.Values[0];
                }

                if (taskId.HasValue && state.HasValue)
                    break;
            }

            // A call missing either argument is left untouched.
            if (taskId.HasValue && state.HasValue)
            {
                var instanceId = method.Call.InstanceId;

                AsyncStateCapture asyncStateCapture;
                // The first sighting of an instance seeds a new capture with the current state.
                // Later calls reuse it, so threads and tasks build up across every MoveNext of the
                // same state machine.
                if (context.ProcessingContext.AsyncState.ContainsKey(instanceId))
                {
                    asyncStateCapture = context.ProcessingContext.AsyncState[instanceId];
                }
                else
                {
                    asyncStateCapture = new AsyncStateCapture(instanceId, state.Value);
                    context.ProcessingContext.AsyncState.Add(instanceId, asyncStateCapture);
                }

                asyncStateCapture.State = state.Value;
                asyncStateCapture.Threads.Add(context.Trace.ThreadId);

                // A task id of 0 is not recorded.
                if (taskId.Value > 0)
                {
                    asyncStateCapture.Tasks.Add(taskId.Value);
                }

                if (asyncStateCapture.State == -1) // Starting Task
                {
                    CaptureStartingTask(asyncStateCapture, method, context);
                }
            }
        }

        private void CaptureStartingTask(AsyncStateCapture asyncStateCapture, MethodPair method, ITransformerContext context)
        {
            // Scans the calls whose parent id is this MoveNext call's id. Only the first
            // attributed method found contributes its returned pointer id.
            var parentMethodCalls = context.GetByParentId(((ProfiledCall)method.Call).Id);

            if(parentMethodCalls is null)
            {
                return;
            }

            foreach (var methodPair in parentMethodCalls)
            {
                if (methodPair.IsAsyncStateMachineAttributeMethod(true))
                {
                    var taskId = methodPair.Call.ReturnValue.Values[0].ToPointerId();

                    asyncStateCapture.Tasks.Add(taskId);
                    context.Trace.Remove((ProfiledCall)methodPair.Call);
                    break;
                }
            }
        }
    }
}
