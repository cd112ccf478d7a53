/*
 * Labels Task ContinueWithCore calls as ContinueWith continuations. It takes the receiving task's
 * instance id as TaskInstanceId and, when at least one argument was captured, the first argument's
 * first value as the continuation task id.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers {
    public class ContinueWithIdentifier : ICallTreeActionIdentifier {
        /// <inheritdoc/>
        public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
        {
            return fullName == "System.Threading.Tasks.Task::ContinueWithCore";
        }

        /// <inheritdoc/>
        public void Action(ParsedFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            frame.TaskInstanceId = (long)frame.MethodCall.InstanceId;
            frame.Action = FrameAction.AsyncContinuationContinueWith;
            // The label is set before the arguments are read. A frame whose first argument is null
            // or not a long still keeps the label, with ContinuationTaskId unchanged.
            if (frame.MethodCall.Arguments != null && frame.MethodCall.Arguments.Count >= 1) {
                try {
                    long futureTaskInstanceId = (long)frame.MethodCall.Arguments[0].GetValue(0);
                    frame.ContinuationTaskId = futureTaskInstanceId;
                } catch (NullReferenceException) {
                } catch (InvalidCastException) {
                }
            }
        }
    }
}
