/*
 * Handles Thread SetStartHelper calls that received at least one argument value. It searches the
 * call's siblings for a later Thread Start call and follows nested Start calls through their first
 * child. When an ExecutionContext Capture is reached, the SetStartHelper call becomes an async
 * exit point, with its first argument as the callback id and the capture giving the context id.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit
{
  public class ThreadStartExitCorrelation : ThreadExitBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.MethodInfo.ClassName == ThreadClassName && method.MethodInfo.MethodName == SetStartHelperMethodName && (method.Call.Arguments?.Count > 0 && method.Call.Arguments[0].Values?.Count > 0))
        return true;
      return false;
    }

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).ParentId);
      if (list == null)
        return;
      foreach (MethodPair methodPair in list)
      {
        // Only Start calls with a higher Id than the SetStartHelper call are tried, and the loop
        // stops at the first one that correlates.
        if (((ProfiledCall) methodPair.Call).Id > ((ProfiledCall) method.Call).Id && methodPair.MethodInfo.ClassName == ThreadClassName && methodPair.MethodInfo.MethodName == StartMethodName && this.TransformRecursive(methodPair, context, method))
          break;
      }
    }

    private bool TransformRecursive(MethodPair startMethod, ITransformerContext context, MethodPair rootMethod)
    {
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) startMethod.Call).Id);
      if (list == null || list.Count == 0)
        return false;
      // A nested Start call as the first child is followed downward.
      if (list[0].MethodInfo.ClassName == ThreadClassName && list[0].MethodInfo.MethodName == StartMethodName)
        return this.TransformRecursive(list[0], context, rootMethod);
      if (list[0].MethodInfo.ClassName == ExecutionContextClassName && list[0].MethodInfo.MethodName == CaptureMethodName)
      {
        // The callback comes from the SetStartHelper call's first argument, which Handles required
        // to exist.
        ulong callbackId = rootMethod.Call.Arguments[0].Values[0].ToPointerId();
        this.CorrelateFromContextCapture(rootMethod, context, list[0], callbackId, ThreadingStyle.Async);
        context.Trace.Remove((ProfiledCall) rootMethod.Call);
        return true;
      }
      // Any other first child means this Start call cannot be correlated, so the caller moves on
      // to the next candidate.
      return false;
    }
  }
}
