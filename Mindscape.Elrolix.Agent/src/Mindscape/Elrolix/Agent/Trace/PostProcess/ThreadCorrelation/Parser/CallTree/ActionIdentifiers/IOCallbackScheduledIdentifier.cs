/*
 * Marks socket overlapped async result constructors as the point where an I/O callback is
 * scheduled.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class IOCallbackScheduledIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Net.Sockets.BaseOverlappedAsyncResult::.ctor";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Only the action is set; no id is captured here.
        frame.Action = FrameAction.IOCallbackScheduled;
    }
}
