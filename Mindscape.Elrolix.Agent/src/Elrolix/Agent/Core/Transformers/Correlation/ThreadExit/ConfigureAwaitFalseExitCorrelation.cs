using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.Agent.Transformers.Correlation.ThreadExit;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Elrolix.Agent.Core.Transformers.Correlation.ThreadExit;

/// <summary>
/// Finds type of correlation where await call is done with ConfigureAwait(false), which means threads can be different
/// and will map the correlation between the caller method also async and the execution context in which it started which
/// is async method called by compiler magic - classname begins with < and has MoveNext method call.
/// </summary>
public class ConfigureAwaitFalseExitCorrelation : ThreadExitBase
{
    /// <summary>
    /// Handles only the generic AsyncTaskMethodBuilder's AwaitUnsafeOnCompleted call, which marks
    /// an await whose continuation may run on another thread.
    /// </summary>
    public override bool Handles(MethodPair method)
    {
        // This method is used when we have AsyncTaskMethodBuilder that isn't executed on the same thread as parent
        // it usually means we have applied ConfigureAwait(false) to the call, and we are now continuing in different thread.
        if (method.MethodInfo.ClassName == GenericAsyncTaskMethodBuilderClassName &&
            method.MethodInfo.MethodName == AwaitUnsafeOnCompletedMethodName)
        {
            return true;
        }

        return false;
    }

    public override void Transform(MethodPair method, ITransformerContext context)
    {
        // Next method call after AwaitUnsafeOnCompleted should be Task.AddContinuationMethod
        MethodPair? nextMethod =  context.GetById(method.Call.Id + 2);
        if (nextMethod == null)
        {
            return;
        }

        if (nextMethod.MethodInfo.ClassName != TaskClassName ||
            nextMethod.MethodInfo.MethodName != AddTaskContinuationMethodName)
        {
            return;
        }
        
        // Find the immediate parent method call - this is typically the method that calls the async method because
        // compiler detection uses MoveNext which belongs to a separate state machine struct - normally from a different
        // thread. Here we assume that this call will be produced on the thread that started this operation - i.e. parent thread
        // now.
        
        MethodPair? parent = context.GetById(method.Call.ParentId);
        // The parent must be an async state machine MoveNext; its InstanceId is what the
        // continuation is linked to.
        if (parent == null || !parent.IsAsyncMoveNext())
        {
            return;
        }

        // Next method call after AwaitUnsafeOnCompleted should be ExecutionContext.Capture
        MethodPair? execContextMethodPair = context.GetById(method.Call.Id + 1);
        if (execContextMethodPair == null)
        {
            return;
        }

        if (execContextMethodPair.MethodInfo.ClassName != ExecutionContextClassName ||
            execContextMethodPair.MethodInfo.MethodName != CaptureMethodName)
        {
            return;
        }

        // Links the captured execution context to the parent state machine instance as an async
        // continuation.
        CorrelateFromContextCapture(method, context, execContextMethodPair, parent.Call.InstanceId, ThreadingStyle.AsyncContinuation, true);
    }
}
