using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

/// <summary>
/// Thread::Start is where work leaves the current thread, so it marks a thread exit.
/// </summary>
public class ThreadExitIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.Thread::Start";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        try
        {
            var exitPoint = ThreadExitPoint.Identify(frame);
            // A null result means this start could not be identified and the frame is left
            // unchanged.
            if (exitPoint != null)
            {
                frame.ExitPointDetails = exitPoint;
                frame.Action = FrameAction.ThreadExit;
            }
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
