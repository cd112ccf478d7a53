/*
 * Marks TimerQueueTimer::Change calls as timer delays and records the timer instance.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class TimerDelayIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.TimerQueueTimer::Change";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        frame.Action = FrameAction.TimerDelay;
        // The instance id recorded here is the TimerQueueTimer's, not a Task's.
        frame.TaskInstanceId = (long)frame.MethodCall.InstanceId;
    }
}
