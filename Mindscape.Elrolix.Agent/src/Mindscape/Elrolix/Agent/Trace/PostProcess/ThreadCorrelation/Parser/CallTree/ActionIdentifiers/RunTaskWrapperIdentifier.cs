using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

/// <summary>
/// Links a StandardTaskContinuation run to the task it continues.
/// </summary>
public class RunTaskWrapperIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.Tasks.StandardTaskContinuation::Run";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Instance id of this method is the wrapping StandardTaskContinuation
        frame.TaskInstanceId = (long) frame.MethodCall.InstanceId;

        var arguments = frame.MethodCall.Arguments;
        // The continuation id is read only when exactly one argument was captured; otherwise the
        // frame is still marked RunTaskWrapper without it.
        if (arguments != null && arguments.Count == 1)
        {
            try
            {
                var variable = arguments[0];
                var taskId = (long) variable.GetValue(0);
                
                // This is an argument from the method call and refers to the continuation task.
                frame.ContinuationTaskId = taskId;
            }
            catch (InvalidCastException)
            {
                // Not expected to happen ever
            }
            catch (NullReferenceException)
            {
                // This shouldn't happen but may be due to our instrumentation error.
            }
            catch (ArgumentOutOfRangeException)
            {
                // This shouldn't happen but may be due to our instrumentation error.
            }
        }

        frame.Action = FrameAction.RunTaskWrapper;
    }
}
