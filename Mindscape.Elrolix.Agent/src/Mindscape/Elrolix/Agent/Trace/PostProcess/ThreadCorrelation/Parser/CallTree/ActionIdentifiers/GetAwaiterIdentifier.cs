/*
 * Marks Task::GetAwaiter frames and records the awaited task.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class GetAwaiterIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.Tasks.Task::GetAwaiter";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        frame.Action = FrameAction.GetAwaiter;
        // GetAwaiter is called on the task being awaited, so the call's instance id is that task's
        // id.
        frame.TaskInstanceId = (long)frame.MethodCall.InstanceId;
    }
}
