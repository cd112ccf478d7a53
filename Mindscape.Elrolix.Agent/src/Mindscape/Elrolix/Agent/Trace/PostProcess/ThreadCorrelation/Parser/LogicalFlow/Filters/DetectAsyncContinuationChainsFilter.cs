/*
 * Refines frames labelled AwaitingTaskCompletion into scheduled callbacks, continuation additions
 * or ignored frames, based on their first child. It first pulls an execution context id up from a
 * leading ExecutionContextIdentified child. Every path returns false, so all of its work is done
 * by the changes it makes to the frame, its ids and its children.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters;

public class DetectAsyncContinuationChainsFilter: IActionSpecificLogicalFlowFilter
{
    ///<inheritdoc />
    public FrameAction TargetAction {
        get {
            return FrameAction.AwaitingTaskCompletion;
        }
    }

    ///<inheritdoc />
    public bool Filter(ParsedFrame frame, LogicalFlowFilterContext context) {
        if (frame == null) {
            throw new ArgumentNullException("frame");
        }
        // The leading execution-context child is consumed. Its id is copied only when the frame
        // has none, and the child is removed so the first-child test below sees the next one.
        if (frame.ExecutionContextId == 0 && frame.ChildCount > 0 && frame.Children[0].Action == FrameAction.ExecutionContextIdentified) {
            frame.ExecutionContextId = frame.Children[0].ExecutionContextId;
            frame.Children.Remove(frame.Children[0]);
        }
        // A childless frame takes its parent's task id. When that id is zero, the nearest
        // StateMachineEntry ancestor supplies it instead and the continuation id is reset to zero.
        // A childless root frame keeps its action.
        if (frame.ChildCount == 0) {
            if (frame.Parent != null) {
                frame.Action = FrameAction.AsyncCallbackScheduled;
                frame.TaskInstanceId = frame.Parent.TaskInstanceId;
                if (frame.TaskInstanceId == 0L) {
                    ParsedFrame parent = frame.Parent;
                    while (parent != null && parent.Action != FrameAction.StateMachineEntry) {
                        parent = parent.Parent;
                    }
                    if (parent != null) {
                        frame.TaskInstanceId = parent.TaskInstanceId;
                        frame.ContinuationTaskId = 0L;
                    }
                }
            }
        } else {
            ParsedFrame firstChild = frame.Children[0];
            FrameAction action = firstChild.Action;
            if (action == FrameAction.PushContinuation) {
                frame.TaskInstanceId = firstChild.TaskInstanceId;
                frame.Children.Remove(firstChild);
                if (frame.Parent != null) {
                    // The prepared list is used when present, and the action set otherwise. The
                    // list is scanned from the end. Any awaiting frame that is not ignored and
                    // whose continuation id equals this frame's task id turns this frame into a
                    // continuation addition.
                    List<ParsedFrame> awaitingFrames = context.AwaitingTaskCompletions ?? context.ActionSets[FrameAction.AwaitingTaskCompletion];
                    for (int i = awaitingFrames.Count - 1; i >= 0; i--) {
                        ParsedFrame awaitingFrame = awaitingFrames[i];
                        if (awaitingFrame.Action != FrameAction.Ignore && awaitingFrame.ContinuationTaskId == frame.TaskInstanceId) {
                            frame.Action = FrameAction.AsyncCallbackContinuationAdded;
                            return false;
                        }
                    }
                }
                frame.Action = FrameAction.AsyncCallbackScheduled;
            } else if (action == FrameAction.EnqueueTaskToThreadPool) {
                frame.TaskInstanceId = firstChild.TaskInstanceId;
                frame.Action = FrameAction.AsyncCallbackScheduled;
            } else {
                frame.Action = FrameAction.Ignore;
            }
        }
        return false;
    }

}
