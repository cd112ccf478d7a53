/*
 * For GetStateMachineBox calls made directly under a frame awaiting task completion, records the
 * returned box as the awaited task on that parent frame.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class StateMachineBoxIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::GetStateMachineBox";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // The frame's own action is never set; only the parent may be updated.
        var parent = frame.Parent;

        // All three conditions are needed: without a parent in AwaitingTaskCompletion, or without
        // a recorded return value, nothing changes.
        if (parent != null && parent.Action == FrameAction.AwaitingTaskCompletion && frame.MethodCall.ReturnValue != null)
        {
            // set this task as the awaited one
            try
            {
                var returnTask = frame.MethodCall.ReturnValue;
                // The box's id from the return value becomes the parent's continuation task. A
                // missing value or a non-long value is caught below, and the parent is then left
                // unchanged.
                parent.ContinuationTaskId = (long)returnTask.GetValue(0);
            }
            catch (InvalidCastException)
            {
                // Not expected to happen ever
            }
            catch (ArgumentOutOfRangeException)
            {
                // Not expected to happen ever
            }
            catch (NullReferenceException)
            {
                // Not expected to happen ever
            }
        }
    }
}
