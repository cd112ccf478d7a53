/*
 * Holds shared helpers for thread-exit transformers, where work is handed to another thread.
 * CorrelateFromContextCapture adds the callback to an enclosing async state machine's tasks when
 * there is one, takes the execution context id from a Capture call's return value, and calls
 * AddThreadExitPoint. That method replaces the handing-off call in the trace with a
 * ProfiledThreadCall carrying the ids and timing. It also keeps that call in ThreadExitPoints, so
 * a later entry point with the same correlator can consume it.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
  public abstract class ThreadExitBase : CorrelateThreadsBase
  {
    protected void CorrelateFromContextCapture(
      MethodPair method, ITransformerContext context, MethodPair capture, ulong callbackId,
      ThreadingStyle style, bool correlatesWithASingleThread = true, ulong continuationId = 0)
    {
      MethodPair methodById = context.GetById(((ProfiledCall) method.Call).ParentId);
      // The callback is recorded only when the parent is an async MoveNext whose instance already
      // has async state.
      if (methodById != null && methodById.IsAsyncMoveNext() && context.ProcessingContext.AsyncState.ContainsKey(methodById.Call.InstanceId))
      {
        AsyncStateCapture asyncState = context.ProcessingContext.AsyncState[methodById.Call.InstanceId];
        asyncState.Tasks.Add(callbackId);
      }
      // A missing capture or return value gives execution context id 0.
      ulong executionContextId = capture == null || capture.Call.ReturnValue == null ? 0UL : capture.Call.ReturnValue.Values[0].ToPointerId();
      this.AddThreadExitPoint(method, context, executionContextId, callbackId, style, correlatesWithASingleThread, continuationId);
    }

    protected void AddThreadExitPoint(
      MethodPair method, ITransformerContext context, ulong executionContextId, ulong callbackId,
      ThreadingStyle style, bool correlatesWithASingleThread = true, ulong continuationId = 0,
      ulong completedTaskId = 0)
    {
      MethodPair methodById = context.GetById(((ProfiledCall) method.Call).ParentId);
      // Takes the call's siblings; without them no exit point is recorded.
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).ParentId);
      if (list == null)
        return;
      // Sorting by Timestamp lets the next sibling in time be found by index.
      list = list.OrderBy<MethodPair, long>(c => ((ProfiledCall) c.Call).Timestamp).ToList<MethodPair>();
      int num1 = list.IndexOf(method);
      // End time of the call being replaced.
      long num2 = ((ProfiledCall) method.Call).Timestamp + ((ProfiledCall) method.Call).Duration;
      // The sibling right after the call; null when the call is last or was not found in the list.
      ProfiledCall profiledCall = num1 >= 0 && list.Count > num1 + 1 ? list[num1 + 1].Call : (ProfiledCall) null;
      // DurationToNextNeighbour is the gap from this call's end to the next sibling's start, or to
      // the parent's end when no sibling follows, or 0 when there is no parent either. For
      // example, a call at 100 lasting 20 with its next sibling at 150 gives 30.
      ProfiledThreadCall other = new ProfiledThreadCall()
      {
        ParentId = ((ProfiledCall) method.Call).ParentId,
        Timestamp = ((ProfiledCall) method.Call).Timestamp,
        Duration = ((ProfiledCall) method.Call).Duration,
        CallbackId = callbackId,
        ExecutionContextId = executionContextId,
        ContinuationId = continuationId,
        CompletedTaskId = completedTaskId,
        SourceMethod = methodById == null ? (string) null : $"{methodById.MethodInfo.ClassName}.{methodById.MethodInfo.MethodName}",
        DurationToNextNeighbour = profiledCall == null ? methodById?.Call.Timestamp + methodById?.Call.Duration - num2 ?? 0L : profiledCall.Timestamp - num2,
        ThreadingStyle = style,
        OwningThread = context.Trace,
        CorrelatesWithASingleThread = correlatesWithASingleThread
      };
      // The thread call joins the trace and the pending exit list before the original call is
      // removed from the trace.
      context.Trace.Add((ProfiledCall) other);
      context.ProcessingContext.ThreadExitPoints.Add(other);
      context.Trace.Remove((ProfiledCall) method.Call, true);
    }
  }
}
