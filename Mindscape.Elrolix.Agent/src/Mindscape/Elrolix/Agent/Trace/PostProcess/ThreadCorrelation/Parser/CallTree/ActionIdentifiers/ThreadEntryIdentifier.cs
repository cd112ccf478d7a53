using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

/// <summary>
/// Marks the first frame on a newly started thread.
/// </summary>
public class ThreadEntryIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.ThreadHelper::ThreadStart";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Identifies the thread entry method on the thread
        try
        {
            // Action is set only if ThreadEntryPoint builds without throwing; on failure the frame
            // keeps its earlier action.
            frame.EntryPointDetails = new ThreadEntryPoint(frame);
            frame.Action = FrameAction.ThreadEntry;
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
