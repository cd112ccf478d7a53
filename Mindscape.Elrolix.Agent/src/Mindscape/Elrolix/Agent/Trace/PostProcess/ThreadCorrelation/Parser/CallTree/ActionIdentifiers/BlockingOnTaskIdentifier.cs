/*
 * Labels calls to the non-generic TaskAwaiter GetResult as blocking on task completion. The match
 * compares the full name exactly, so any other awaiter name, such as a generic one with a backtick
 * suffix, is not handled here.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers
{
    public class BlockingOnTaskIdentifier : ICallTreeActionIdentifier
    {
        /// <inheritdoc/>
        public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
        {
            return fullName == "System.Runtime.CompilerServices.TaskAwaiter::GetResult";
        }

        /// <inheritdoc/>
        public void Action(ParsedFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            frame.Action = FrameAction.BlockingOnTaskCompletion;
        }
    }
}
