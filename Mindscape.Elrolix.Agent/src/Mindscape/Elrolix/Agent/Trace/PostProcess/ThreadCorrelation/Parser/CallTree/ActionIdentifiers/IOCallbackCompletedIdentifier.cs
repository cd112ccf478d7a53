/*
 * Marks System.Net.LazyAsyncResult::InvokeCallback as an I/O callback completion, but only when it
 * runs under the I/O completion callback dispatcher.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class IOCallbackCompletedIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return 
            fullName == "System.Net.LazyAsyncResult::InvokeCallback";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // With no parent the frame's action is left unchanged.
        if (frame.Parent == null)
        {
            return;
        }

        var found = frame.Parent;
        // One intervening frame already marked CallbackExecution is stepped over, so the
        // dispatcher may be the parent or the grandparent.
        if (found.Action == FrameAction.CallbackExecution && found.Parent != null)
            found = found.Parent;

        // In any other ancestry the action stays as it was, so InvokeCallback called from
        // elsewhere is not treated as an I/O completion.
        if (found.CallType != ProfiledCallType.Method || found.MethodInfo.FullName != "System.Threading._IOCompletionCallback::PerformIOCompletionCallback")
        {
            return;
        }
        
        frame.Action = FrameAction.IOCallbackCompleted;
    }
}
