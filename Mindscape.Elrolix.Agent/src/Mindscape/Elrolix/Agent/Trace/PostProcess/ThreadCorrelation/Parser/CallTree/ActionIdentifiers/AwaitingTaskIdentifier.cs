/*
 * Marks calls to AwaitUnsafeOnCompleted on the async task method builder, generic or not, as
 * awaiting task completion. Handles matches on the full name alone. Action also clears the Inlined
 * flag on the closest enclosing frame that has a state machine.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers {
    public class AwaitingTaskIdentifier : ICallTreeActionIdentifier {
        /// <inheritdoc/>
        public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
        {
            return fullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::AwaitUnsafeOnCompleted"
                || fullName == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder::AwaitUnsafeOnCompleted";
        }

        /// <inheritdoc/>
        public void Action(ParsedFrame frame) {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            // Only the nearest ancestor with a StateMachine is changed, and frames above it are
            // left alone. If no ancestor has one, the frame is still labelled.
            ParsedFrame parent = null;
            ParsedFrame current = frame.Parent;
            while (current != null) {
                if (current.StateMachine != null) {
                    parent = current;
                    break;
                }
                current = current.Parent;
            }
            if (parent != null) {
                parent.StateMachine.Inlined = false;
            }
            frame.Action = FrameAction.AwaitingTaskCompletion;
        }
    }
}
