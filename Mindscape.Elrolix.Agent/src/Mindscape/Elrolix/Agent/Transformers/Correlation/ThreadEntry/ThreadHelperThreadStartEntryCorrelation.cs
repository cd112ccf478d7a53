/*
 * Handles top-level ThreadHelper ThreadStart calls. The callback pointer id comes from the call's
 * first argument, and the execution context id from the first ExecutionContext Run or RunInternal
 * call among its direct children. Both ids are recorded as a thread entry point rooted at that
 * child call.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry
{
  public class ThreadHelperThreadStartEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method)
    {
      // Only calls without a parent qualify, so nested ThreadStart calls are ignored.
      if (((ProfiledCall) method.Call).ParentId == 0 && method.MethodInfo.ClassName == ThreadHelperClassName && method.MethodInfo.MethodName == ThreadStartMethodName)
        return true;
      return false;
    }

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      // Guards the Arguments[0].Values[0] read below; an empty or absent argument list or value
      // list ends processing.
      if (!(method.Call.Arguments?.Count > 0) || !(method.Call.Arguments[0].Values?.Count > 0))
        return;
      ulong callbackId = method.Call.Arguments[0].Values[0].ToPointerId();
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).Id);
      if (list == null)
        return;
      foreach (MethodPair method1 in list)
      {
        if (method1.MethodInfo.ClassName == ExecutionContextClassName && (method1.MethodInfo.MethodName == RunMethodName || method1.MethodInfo.MethodName == RunInternalMethodName) && method1.Call.Arguments != null && method1.Call.Arguments.Count >= 1)
        {
          ulong executionContextId = method1.Call.Arguments[0].Values[0].ToPointerId();
          // The root here is the Run call itself, not the ThreadStart call.
          this.AddThreadEntryPoint(executionContextId, context, method1.Call, callbackId);
          // Only the first matching child records an entry.
          break;
        }
      }
    }
  }
}
