/*
 * Handles top-level ThreadPoolWorkQueue Dispatch calls. When the first child is Task ExecuteEntry,
 * the base class descends from it and records a thread entry point with the Dispatch call as the
 * root.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry
{
  public class ThreadPoolWorkQueueDispatchEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method)
    {
      // Requires ParentId 0, so only a Dispatch at the top of a thread is used.
      if (((ProfiledCall) method.Call).ParentId == 0 && method.MethodInfo.ClassName == ThreadPoolWorkQueueClassName && method.MethodInfo.MethodName == DispatchMethodName)
        return true;
      return false;
    }

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).Id);
      if (list == null || list.Count == 0)
        return;
      // Any other first child is ignored.
      if (list[0].MethodInfo.ClassName == TaskClassName && list[0].MethodInfo.MethodName == ExecuteEntryMethodName)
        this.CorrelateByExecuteEntry(list[0], context, method.Call);
    }
  }
}
