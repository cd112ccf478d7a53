/*
 * Handles TimerQueueTimer CallCallback calls and records a thread entry point rooted at the
 * callback call, using one of two child layouts.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry
{
  public class TimerQueueCallbackEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method)
    {
      if (method.MethodInfo.ClassName == TimerQueueTimerClassName && method.MethodInfo.MethodName == CallCallbackMethodName)
        return true;
      return false;
    }

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).Id);
      if (list == null || list.Count == 0)
        return;
      // Covers the layout of exactly two children, CreateCopy followed by Run or RunInternal on
      // ExecutionContext. Here the execution context id is the CreateCopy call's instance id
      // rather than a Run argument.
      if (list.Count == 2 && list[0].MethodInfo.ClassName == ExecutionContextClassName && list[0].MethodInfo.MethodName == CreateCopyMethodName && list[1].MethodInfo.ClassName == ExecutionContextClassName)
      {
        if (list[1].MethodInfo.MethodName == RunMethodName || list[1].MethodInfo.MethodName == RunInternalMethodName)
        {
          // With fewer than three Run arguments there is no callback to read, and nothing is
          // recorded.
          if (list[1].Call.Arguments != null && list[1].Call.Arguments.Count >= 3)
          {
            ulong instanceId = list[0].Call.InstanceId;
            // The callback pointer comes from Run's third argument.
            ulong callbackId = list[1].Call.Arguments[2].Values[0].ToPointerId();
            this.AddThreadEntryPoint(instanceId, context, method.Call, callbackId);
          }
        }
      }
      else if (list[0].MethodInfo.ClassName == ExecutionContextClassName && (list[0].MethodInfo.MethodName == RunMethodName || list[0].MethodInfo.MethodName == RunInternalMethodName))
        this.CorrelateByRunInternal(list[0], context, method.Call);
    }
  }
}
