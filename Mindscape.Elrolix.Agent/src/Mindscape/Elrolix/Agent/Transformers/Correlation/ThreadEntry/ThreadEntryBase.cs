/*
 * Holds shared helpers for thread-entry transformers. CorrelateByExecuteEntry descends through
 * nested Task ExecuteEntry calls by their first child until it reaches an ExecutionContext Run or
 * RunInternal call. CorrelateByRunInternal then reads the execution context and callback pointer
 * ids from that call's arguments. AddThreadEntryPoint pairs the entry with a matching exit point
 * already recorded in the processing context, or otherwise stores it so that a later exit can
 * match it.
 */
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry
{
  public abstract class ThreadEntryBase : CorrelateThreadsBase
  {
    protected void CorrelateByExecuteEntry(
      MethodPair method, ITransformerContext context, ProfiledMethodCall root)
    {
      // Only the first child is followed; any other kind of first child ends the descent without
      // recording anything.
      System.Collections.Generic.List<MethodPair> list = context.GetByParentId(((ProfiledCall) method.Call).Id);
      if (list == null || list.Count == 0)
        return;
      if (list[0].MethodInfo.ClassName == TaskClassName && list[0].MethodInfo.MethodName == ExecuteEntryMethodName)
        this.CorrelateByExecuteEntry(list[0], context, root);
      else if (list[0].MethodInfo.ClassName == ExecutionContextClassName && (list[0].MethodInfo.MethodName == RunMethodName || list[0].MethodInfo.MethodName == RunInternalMethodName))
        this.CorrelateByRunInternal(list[0], context, root);
    }

    protected void CorrelateByRunInternal(
      MethodPair method, ITransformerContext context, ProfiledMethodCall root)
    {
      // Argument 0 carries the execution context and argument 2 the callback, so at least three
      // arguments are required.
      if (method.Call.Arguments == null || method.Call.Arguments.Count < 3)
        return;
      ulong executionContextId = method.Call.Arguments[0].Values[0].ToPointerId();
      ulong callbackId = method.Call.Arguments[2].Values[0].ToPointerId();
      this.AddThreadEntryPoint(executionContextId, context, root, callbackId);
    }

    protected void AddThreadEntryPoint(
      ulong executionContextId, ITransformerContext context, ProfiledMethodCall root,
      ulong callbackId)
    {
      ThreadEntryPoint threadEntryPoint = new ThreadEntryPoint()
      {
        ExecutionContextId = executionContextId,
        CallbackId = callbackId,
        Trace = (TraceDetails)context.Trace,
        OwningBundle = context.ProcessingContext.Bundle,
        MethodCall = root
      };
      // Looks for a pending exit point whose ThreadCorrelator equals this entry's; the first match
      // is used.
      ProfiledThreadCall profiledThreadCall = context.ProcessingContext.ThreadExitPoints.FirstOrDefault<ProfiledThreadCall>((System.Func<ProfiledThreadCall, bool>) (x => x.ThreadCorrelator == threadEntryPoint.ThreadCorrelator));
      // A matching exit is consumed: it leaves the pending exit list, its call is removed from the
      // current trace, and the entry itself is not stored. Without a match the entry waits in
      // ThreadEntryPoints.
      if (profiledThreadCall != null)
      {
        context.ProcessingContext.ThreadExitPoints.Remove(profiledThreadCall);
        context.Trace.Remove((ProfiledCall) profiledThreadCall);
      }
      else
        context.ProcessingContext.ThreadEntryPoints.Add(threadEntryPoint);
    }
  }
}
