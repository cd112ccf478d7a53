/*
 * Labels ThreadPoolWorkQueue Enqueue calls as enqueuing a task to the thread pool, recording the
 * first argument's first captured value as the task instance id. If that value is absent or is not
 * a long, the frame is marked Ignore instead.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers {
    public class EnqueueTaskToThreadPoolIdentifier : ICallTreeActionIdentifier {
        /// <inheritdoc/>
        public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
        {
            return fullName == "System.Threading.ThreadPoolWorkQueue::Enqueue";
        }

        /// <inheritdoc/>
        public void Action(ParsedFrame frame) {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            // Every missing piece, from the call itself down to a first argument with no values,
            // is checked before indexing, so only a failed cast is left for the catch.
            if (frame.MethodCall == null || frame.MethodCall.Arguments == null || frame.MethodCall.Arguments.Count == 0 || frame.MethodCall.Arguments[0].ValueCount == 0) {
                frame.Action = FrameAction.Ignore;
                return;
            }
            try {
                frame.TaskInstanceId = (long)frame.MethodCall.Arguments[0].GetValue(0);
                frame.Action = FrameAction.EnqueueTaskToThreadPool;
            } catch (InvalidCastException) {
                frame.Action = FrameAction.Ignore;
            }
        }
    }
}
