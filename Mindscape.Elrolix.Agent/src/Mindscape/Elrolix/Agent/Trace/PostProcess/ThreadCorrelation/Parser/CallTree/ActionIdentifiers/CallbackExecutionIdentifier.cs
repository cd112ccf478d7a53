/*
 * Labels ExecutionContext Run and RunInternal calls as callback execution. It copies the first
 * captured argument into ExecutionContextId and the third into TaskInstanceId whenever each can be
 * read as a long.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers {
    public class CallbackExecutionIdentifier : ICallTreeActionIdentifier {
        /// <inheritdoc/>
        public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
        {
            return fullName == "System.Threading.ExecutionContext::Run"
                || fullName == "System.Threading.ExecutionContext::RunInternal";
        }

        /// <inheritdoc/>
        public void Action(ParsedFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            // Returns without labelling only when the argument list exists and is empty. A null
            // MethodCall or a null list skips this return, and the catches below absorb the
            // resulting failures.
            if (frame.MethodCall?.Arguments?.Count == 0)
            {
                return;
            }
            try {
                frame.ExecutionContextId = (long)frame.MethodCall.Arguments[0].GetValue(0);
            } catch (InvalidCastException) {
            } catch (NullReferenceException) {
            }
            // The third argument may be missing, so an out-of-range index is swallowed and
            // TaskInstanceId keeps its previous value.
            try {
                frame.TaskInstanceId = (long)frame.MethodCall.Arguments[2].GetValue(0);
            } catch (InvalidCastException) {
            } catch (NullReferenceException) {
            } catch (ArgumentOutOfRangeException) {
            }
            frame.Action = FrameAction.CallbackExecution;
        }
    }
}
