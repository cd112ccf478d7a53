/*
 * Handles ThreadPool QueueUserWorkItem calls whose first two children are ExecutionContext Capture
 * followed by ThreadPoolWorkQueue Enqueue, and turns the queueing call into a thread-pool exit
 * point. The callback id is Enqueue's first argument, and the Capture call supplies the execution
 * context id.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
  public class ThreadPoolQueueUserWorkItemExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method) => method.MethodInfo.ClassName == ThreadPoolClassName && method.MethodInfo.MethodName == QueueUserWorkItemMethodName;

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).Id);
      // Both expected children must be present before their order is checked.
      if (list == null || list.Count < 2)
        return;
      if (list[0].MethodInfo.ClassName == ExecutionContextClassName && list[0].MethodInfo.MethodName == CaptureMethodName && list[1].MethodInfo.ClassName == ThreadPoolWorkQueueClassName && list[1].MethodInfo.MethodName == EnqueueMethodName)
      {
        // Enqueue's first argument value is the queued work item, used as the callback id.
        ulong callbackId = list[1].Call.Arguments[0].Values[0].ToPointerId();
        this.CorrelateFromContextCapture(method, context, list[0], callbackId, ThreadingStyle.ThreadPool);
      }
    }
  }
}
