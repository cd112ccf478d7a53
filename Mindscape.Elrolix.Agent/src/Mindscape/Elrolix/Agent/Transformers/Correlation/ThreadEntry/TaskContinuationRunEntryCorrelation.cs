/*
 * Handles a standard task continuation's Run call by searching its siblings, the calls sharing its
 * parent, for a Task ExecuteEntry call, and correlating that call's subtree with the
 * continuation's Run call as the root.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry
{
  public class TaskContinuationRunEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method) => method.MethodInfo.ClassName == StandardTaskContinuationClassName && method.MethodInfo.MethodName == RunMethodName;

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      if (method.Call == null)
        return;
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).ParentId);
      // With fewer than two siblings the Run call is alone under its parent, so no ExecuteEntry
      // sibling can exist.
      if (list == null || list.Count < 2)
        return;
      foreach (MethodPair method1 in list)
      {
        if (method1.MethodInfo.ClassName == TaskClassName && method1.MethodInfo.MethodName == ExecuteEntryMethodName)
        {
          this.CorrelateByExecuteEntry(method1, context, method.Call);
          // Only the first matching sibling is correlated.
          break;
        }
      }
    }
  }
}
