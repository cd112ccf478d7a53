/*
 * Correlates an ExecutionContext Run or RunInternal call with the outermost call above it. GetRoot
 * climbs ParentId links to the top-level call, and that root's call is handed to the base class's
 * CorrelateByRunInternal, which records the thread entry point.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadEntry
{
  public class ExecutionContextRunInternalEntryCorrelation : ThreadEntryBase
  {
    public override bool Handles(MethodPair method) => method.MethodInfo.ClassName == ExecutionContextClassName && (method.MethodInfo.MethodName == RunMethodName || method.MethodInfo.MethodName == RunInternalMethodName);

    public override void Transform(MethodPair method, ITransformerContext context)
    {
      if (method.Call == null)
        return;
      MethodPair root = this.GetRoot(method, context);
      // A null root means a parent id could not be resolved, and the call is skipped.
      if (root == null)
        return;
      this.CorrelateByRunInternal(method, context, root.Call);
    }

    private MethodPair GetRoot(MethodPair method, ITransformerContext context)
    {
      // A call with ParentId 0 is already top-level and is its own root.
      if (((ProfiledCall) method.Call).ParentId == 0)
        return method;
      MethodPair methodPair = context.GetById(((ProfiledCall) method.Call).ParentId);
      // Climbs until a call with ParentId 0 is reached; a lookup that yields null, or a pair
      // without a call, ends the climb and is returned as is.
      while (methodPair?.Call != null && ((ProfiledCall) methodPair.Call).ParentId != 0)
        methodPair = context.GetById(((ProfiledCall) methodPair.Call).ParentId);
      return methodPair;
    }
  }
}
