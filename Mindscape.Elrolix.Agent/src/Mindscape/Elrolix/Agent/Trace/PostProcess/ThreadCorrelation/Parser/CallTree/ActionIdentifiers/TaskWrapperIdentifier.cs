using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

/// <summary>
/// Links a new StandardTaskContinuation to its continuation task, read from the first constructor
/// argument.
/// </summary>
public class TaskWrapperIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.Tasks.StandardTaskContinuation::.ctor";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Instance id of the constructor method is the wrapping StandardTaskContinuation's task id
        frame.TaskInstanceId = (long) frame.MethodCall.InstanceId;
        // Set before reading arguments, so the frame stays a TaskWrapper even when the
        // continuation id cannot be read.
        frame.Action = FrameAction.TaskWrapper;

        try
        {
            var continuationTaskArgument = frame.MethodCall.Arguments[0];
            var taskId = (long) continuationTaskArgument.GetValue(0);

            // This is an argument from the method call and refers to the continuation task.
            frame.ContinuationTaskId = taskId;
        }
        catch (NullReferenceException)
        {
            // This shouldn't happen but may be due to our instrumentation error.
        }
        catch (InvalidCastException)
        {
            // Not expected to happen ever
        }
        catch (ArgumentOutOfRangeException)
        {
            // This shouldn't happen but may be due to our instrumentation error.
        }
    }
}
