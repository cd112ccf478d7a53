/*
 * Marks ExecutionContext::RunFromThreadPoolDispatchLoop frames with the execution context id taken
 * from the call's second argument. The frame is ignored whenever that argument is absent, null or
 * not a long.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class ExecutionContextThreadPoolDispatchIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.ExecutionContext::RunFromThreadPoolDispatchLoop";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        try
        {
            // Index 1 is the context argument; a call recorded with fewer than two arguments
            // throws ArgumentOutOfRangeException, which is caught below.
            var executionContextVariable = frame.MethodCall.Arguments[1];
            if (executionContextVariable == null)
            {
                frame.Action = FrameAction.Ignore;
                return;
            }

            // The first recorded value of the argument is the context id; a non-long value throws
            // InvalidCastException.
            frame.ExecutionContextId = (long) executionContextVariable.GetValue(0);
            frame.Action = FrameAction.ExecutionContextIdentified;
        }
        catch (NullReferenceException)
        {
            // Every failure ends the same way: the frame is ignored and no exception leaves
            // Action.
            frame.Action = FrameAction.Ignore;
        }
        catch (ArgumentOutOfRangeException)
        {
            frame.Action = FrameAction.Ignore;
        }
        catch (InvalidCastException)
        {
            frame.Action = FrameAction.Ignore;
        }
    }
}
