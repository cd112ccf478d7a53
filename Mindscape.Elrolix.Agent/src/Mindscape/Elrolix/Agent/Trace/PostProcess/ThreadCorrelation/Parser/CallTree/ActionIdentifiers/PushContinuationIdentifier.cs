using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

/// <summary>
/// Records the task whose continuation is being registered and the continuation to run after it.
/// </summary>
public class PushContinuationIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.Tasks.Task::AddTaskContinuation";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        frame.Action = FrameAction.PushContinuation;

        // Instance id of this method is the task all the code after the await will gets assigned to.
        frame.TaskInstanceId = (long) frame.MethodCall.InstanceId;
        
        try
        {
            // A missing or non-long first argument leaves ContinuationTaskId unset while the
            // action stays PushContinuation.
            var continuationTaskArgument = frame.MethodCall?.Arguments[0];
            var taskId = (long) continuationTaskArgument?.GetValue(0);
            frame.ContinuationTaskId = taskId;
        }
        catch (NullReferenceException)
        {
            // This shouldn't happen but may be due to our instrumentation error.
        }
        catch (ArgumentOutOfRangeException)
        {
            // This shouldn't happen but may be due to our instrumentation error.
        }
        catch (InvalidCastException)
        {
            // Not expected to happen ever
        }
    }
}
