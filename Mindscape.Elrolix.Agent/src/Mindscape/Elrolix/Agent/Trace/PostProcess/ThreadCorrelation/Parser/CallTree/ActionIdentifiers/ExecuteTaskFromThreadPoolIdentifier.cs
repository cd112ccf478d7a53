/*
 * Marks Task::ExecuteEntryUnsafe frames as thread-pool task execution and records which task ran.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class ExecuteTaskFromThreadPoolIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.Tasks.Task::ExecuteEntryUnsafe";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // The call's instance is the Task being executed, so its instance id becomes the frame's
        // task id.
        frame.TaskInstanceId = (long) frame.MethodCall.InstanceId;

        frame.Action = FrameAction.ExecuteTaskFromThreadPool;
    }
}
