/*
 * Marks MoveNext calls on async state machine box types as execution stages of a state machine and
 * attaches a new stage object.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class ExecutionStageIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        if (methodInfo == null)
            return false;

        // Matches MoveNext on any class whose name contains "+AsyncStateMachineBox", so the check
        // does not depend on the box's generic arguments.
        return methodInfo.MethodName == "MoveNext" && methodInfo.ClassName.Contains("+AsyncStateMachineBox");
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // The box instance id becomes the task id before the stage is built from the frame.
        frame.TaskInstanceId = (long) frame.MethodCall.InstanceId;
        frame.Action = FrameAction.StateMachineExecutionStage;
        frame.ExecutionStage = new AsyncStateMachineExecutionStage(frame);
    }
}
