/*
 * Handles Timer setup calls whose first two children are ExecutionContext Capture and a
 * TimerQueueTimer Change call with exactly one argument value. The TimerQueueTimer instance id
 * serves as the callback id and the capture gives the context id. The Change call is removed from
 * the trace after the exit point is recorded.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
  public class ThreadingTimerExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method) => method.MethodInfo.ClassName == TimerClassName && method.MethodInfo.MethodName == TimerSetupMethodName;

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      System.Collections.Generic.List<MethodPair> list1 = context.GetByParentId(((ProfiledCall) method.Call).Id);
      if (list1 == null || list1.Count < 2)
        return;
      // The argument and value counts must both be exactly one, which guards the collection[0]
      // read below.
      if (list1[0].MethodInfo.ClassName == ExecutionContextClassName && list1[0].MethodInfo.MethodName == CaptureMethodName && list1[1].MethodInfo.ClassName == TimerQueueTimerClassName && list1[1].MethodInfo.MethodName == ChangeMethodName && list1[1].Call.Arguments != null && list1[1].Call.Arguments.Count == 1 && list1[1].Call.Arguments[0].Values != null && list1[1].Call.Arguments[0].Values.Count == 1)
      {
        System.Collections.Generic.IList<object> collection = list1[1].Call.Arguments[0].Values;
        ulong callbackId = list1[1].Call.InstanceId;
        // The single value is read as uint. Only uint.MaxValue sets correlatesWithASingleThread;
        // any other value lets the exit correlate with more than one thread.
        uint num = (uint) collection[0];
        this.CorrelateFromContextCapture(method, context, list1[0], callbackId, ThreadingStyle.Timer, num == uint.MaxValue);
        context.Trace.Remove((ProfiledCall) list1[1].Call);
      }
    }
  }
}
