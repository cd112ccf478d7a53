/*
 * Marks SetResult on both the generic and non-generic async method builders as the point where an
 * async method's task result is set.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class SetTaskResultIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        // The generic builder's name carries the `1 arity suffix, so both spellings are listed.
        return fullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::SetResult" ||
               fullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder::SetResult";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Only the action is set; the task id is not read here.
        frame.Action = FrameAction.SetTaskResult;
    }
}
