/*
 * Marks frames whose method name ends with ":[AsyncStateMachine]" or starts with "await " as async
 * state machine entries. For each one it builds a state machine with its first execution stage and
 * ties the frame, stage and state machine together under one task id.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class StateMachineIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        // A null methodInfo never matches, so MethodName is only read when it exists.
        if (methodInfo == null)
            return false;

        var method = methodInfo.MethodName;
        return method.EndsWith(":[AsyncStateMachine]", StringComparison.Ordinal) || method.StartsWith("await ", StringComparison.Ordinal);
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Order matters: the state machine is built first because the stage and the frame both
        // take their task id from it.
        frame.StateMachine = new AsyncStateMachineInfo(frame);
        frame.ExecutionStage = new AsyncStateMachineExecutionStage(frame);
        frame.ExecutionStage.TaskInstanceId = frame.StateMachine.TaskInstanceId;
        // The stage is registered in the state machine's list and linked back to it, so each can
        // reach the other.
        frame.StateMachine.ExecutionStages.Add(frame.ExecutionStage);
        frame.ExecutionStage.StateMachine = frame.StateMachine;
        frame.TaskInstanceId = frame.StateMachine.TaskInstanceId;
        frame.Action = FrameAction.StateMachineEntry;
    }
}
