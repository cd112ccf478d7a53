/*
 * Labels Task RunContinuations and FinishContinuations calls as task completions. It records the
 * task's instance id and, when exactly one argument was captured, the continuation task id.
 * RunContinuations is labelled once it passes the TrySetResult check. FinishContinuations is
 * labelled only when it has no children and the ancestor test below does not reject it.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers {
    public class CompletesTaskIdentifer : ICallTreeActionIdentifier {
        /// <inheritdoc/>
        public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
        {
            return fullName == "System.Threading.Tasks.Task::RunContinuations" || fullName == "System.Threading.Tasks.Task::FinishContinuations";
        }

        /// <inheritdoc/>
        public void Action(ParsedFrame frame)
        {
            if (frame == null) throw new ArgumentNullException(nameof(frame));

            if (frame.Parent != null && frame.Parent.MethodInfo?.FullName == "System.Threading.Tasks.TaskCompletionSource`1::TrySetResult")
            {
                // RunContinuations call inside SetResult is being made to a parent task,
                // which is already inspected because it called .ContinueWith
                return;
            }
            frame.TaskInstanceId = (long)frame.MethodCall.InstanceId;
            // Exactly one argument is required. With none or several, ContinuationTaskId stays
            // unchanged.
            if (frame.MethodCall.Arguments != null && frame.MethodCall.Arguments.Count == 1)
            {
                try {
                    frame.ContinuationTaskId = (long)frame.MethodCall.Arguments[0].GetValue(0);
                } catch (InvalidCastException) {
                }
            }
            if (frame.MethodInfo.FullName == "System.Threading.Tasks.Task::RunContinuations")
            {
                frame.Action = FrameAction.CompletesTask;
                return;
            }
            // A FinishContinuations frame that has children keeps whatever action it already had.
            if (frame.ChildCount == 0)
            {
                bool foundContinuationTask = false;
                bool foundEntryPoint = false;
                // Walks up to the root, remembering whether an EntryPoint ancestor was passed, and
                // stops at the first ancestor with the same TaskInstanceId. Example: for a frame
                // with task 7 whose parents are A (task 7) and then an EntryPoint, A matches at
                // once and the frame is labelled. If the parents are B (task 3) and then an
                // EntryPoint, nothing matches but an entry point was seen, so the frame is left
                // unlabelled.
                ParsedFrame current = frame.Parent;
                while (current != null)
                {
                    if (current.Action == FrameAction.EntryPoint)
                    {
                        foundEntryPoint = true;
                    }
                    if (current.TaskInstanceId == frame.TaskInstanceId)
                    {
                        foundContinuationTask = true;
                        break;
                    }
                    current = current.Parent;
                }
                if (!foundContinuationTask && foundEntryPoint)
                {
                    // Ignore synchronously completed tasks unless they are inside a state machine frame
                    return;
                }
                frame.Action = FrameAction.CompletesTask;
            }
        }
    }
}
