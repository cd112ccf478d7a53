/*
 * Renders a parsed frame tree as indented text lines, one line per frame, for reading or logging a
 * correlation fragment's logical flow. The walk is depth first in pre-order: each frame's line
 * comes before the lines of all its descendants. Frame details depend on the action type.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public static class ParsedFrameWriter
    {
        public static List<string> GetParsedLogicalFlow(CorrelationFragment fragment, bool includeCodeExecution = false)
        {
            if (fragment == null)
            {
                throw new ArgumentNullException(nameof(fragment));
            }

            // Starts the walk at depth 0 from the fragment's logical flow root.
            return GetParsedFrameDetails(fragment.LogicalFlow, 0, includeCodeExecution);
        }

        internal static List<string> GetParsedFrameDetails(ParsedFrame frame, int depth = 0, bool includeCodeExecution = false)
        {
            // A missing frame yields no lines, so a fragment without a logical flow renders as an
            // empty list.
            if (frame == null)
            {
                return new List<string>();
            }

            var parsedFrames = new List<string>();

            // Actions not listed in the switch keep empty details, which leaves a trailing space
            // after the action name.
            string details = string.Empty;
            switch (frame.Action)
            {
                case FrameAction.CodeExecution:
                    details = frame.MethodInfo.FullName ?? "";
                    break;
                case FrameAction.PushContinuation:
                case FrameAction.AsyncCallbackScheduled:
                case FrameAction.AsyncCallbackContinuationAdded:
                case FrameAction.MultiAwaitCallbackScheduled:
                case FrameAction.AsyncContinuationContinueWith:
                    details = $"from {frame.TaskInstanceId} to {frame.ContinuationTaskId}";
                    break;
                case FrameAction.TaskWrapper:
                    details = $"{frame.TaskInstanceId} wraps {frame.ContinuationTaskId}";
                    break;
                case FrameAction.StateMachineEntry:
                    details = $"{frame.StateMachine.Name} with task {frame.TaskInstanceId}{(frame.StateMachine.Inlined ? " [Inlined]" : string.Empty)}";
                    break;

                case FrameAction.StateMachineExecutionStage:
                case FrameAction.PopContinuation:
                case FrameAction.RunTaskWrapper:
                case FrameAction.CompletesTask:
                case FrameAction.ExecuteStageFromThreadPool:
                case FrameAction.GetAwaiter:
                case FrameAction.StateMachineBox:
                case FrameAction.TimerCallbackCompletesTask:
                case FrameAction.BackgroundActivity:
                    details = $"for task {frame.TaskInstanceId}";
                    
                    break;
                case FrameAction.EnqueueTaskToThreadPool:
                case FrameAction.GetMultiAwaiter:
                    details = $"for task {frame.TaskInstanceId}";
                    // The continuation part is added only for a positive id, so 0 or a negative
                    // value prints just the task.
                    if (frame.ContinuationTaskId > 0)
                    {
                        details += $" with continuation to {frame.ContinuationTaskId}";
                    }

                    break;
                case FrameAction.ExecuteTaskFromThreadPool:
                    details = $"{frame.TaskInstanceId} on execution context {frame.ExecutionContextId}";
                    break;
                case FrameAction.ExecutionContextIdentified:
                    details = $"as {frame.ExecutionContextId}";
                    break;
                case FrameAction.CallbackExecution:
                    details =  $"of task {frame.TaskInstanceId} on execution context {frame.ExecutionContextId}";
                    break;
                case FrameAction.StateMachineExecutedToCompletion:
                    details = $"with task {frame.TaskInstanceId} on execution context {frame.ExecutionContextId}";
                    break;
                case FrameAction.BlockingOnTaskCompletion:
                    details = $"for {frame.Call.Duration}";
                    break;
                    
                case FrameAction.IOCallbackScheduled:
                case FrameAction.IOCallbackCompleted:
                    details = $"for callback {frame.MethodCall.InstanceId}";
                    break;
            }

            // CodeExecution frames are hidden unless requested, but their children are still
            // visited below at depth + 1. The printed depth can therefore jump, for example from
            // 01 to 03.
            if (includeCodeExecution || frame.Action != FrameAction.CodeExecution)
            {
                // For example, depth 2, CallId 15, Identified, TaskWrapper with task 7 and
                // continuation 9 gives "02|--> #15* - TaskWrapper 7 wraps 9". The "00" format sets
                // only a minimum width, so a depth of 100 or more prints three digits.
                parsedFrames.Add($"{depth.ToString("00")}|{new string('-', depth)}> #{frame.CallId}{(frame.Identified ? "*" : " ")} - {frame.Action} {(details)}");
            }

            // Each child's whole subtree is appended before the next sibling's. Recursion depth
            // grows with the tree's depth.
            foreach (var child in frame.Children)
            {
                parsedFrames.AddRange(GetParsedFrameDetails(child, depth + 1, includeCodeExecution));
            }

            return parsedFrames;
        }
    }
}
