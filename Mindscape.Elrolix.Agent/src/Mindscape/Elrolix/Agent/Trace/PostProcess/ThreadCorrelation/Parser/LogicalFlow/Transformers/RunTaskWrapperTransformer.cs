using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class RunTaskWrapperTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.RunTaskWrapper)
            {
                return frame;
            }

            if (frame.Parent == null)
            {
                return frame;
            }

            List<ParsedFrame> continuations = frame.Parent.Children;
            int runTaskWrapperIndex = continuations.IndexOf(frame);
            List<ParsedFrame> newContinues = new List<ParsedFrame>();

            /*
             * If the run task wrapper is following a composite task (e.g. a wrapped
             * task passed to Task.Run) then it can be removed. This occurs when
             * Task.Run is called from a ThreadPool thread as the Task.Run doesn't
             * need to redirect the execution the way it has to from a managed or
             * unmanaged (500x) thread.
             *
             *  - [Win32 Thread 7932] thr_1
             *    - [Queue User Work Item] None
             *     - [Run Task Wrapper] System.Boolean::TryParse
             *      - [Task Wrapper] System.Boolean::TryParse
             *        - [Push Continuation] None to None
             *      + [Run Task Wrapper] System.Boolean::TryParse
             */

            if (frame.Parent.Action == FrameAction.CompletesTask && frame.Parent.TaskInstanceId == frame.ContinuationTaskId)
            {
                if (frame.ChildCount == 1)
                {
                    return frame.Children[0];
                }

                throw new InvalidOperationException("Frame needs removal but must only have a single child");
            }

            if (runTaskWrapperIndex > 0)
            {
                if (continuations[runTaskWrapperIndex - 1].Action == FrameAction.PushContinuation)
                {
                    ParsedFrame pc = continuations[runTaskWrapperIndex - 1];

                    if (pc.ContinuationTaskId == frame.TaskInstanceId)
                    {
                        // A push just before the wrapper that continues into its task is removed.
                        // Each removal moves the wrapper's index down by one, so the TaskWrapper
                        // check that follows looks at the right slot.
                        continuations.Remove(pc);
                        runTaskWrapperIndex--;
                    }
                }

                if (runTaskWrapperIndex > 0 && continuations[runTaskWrapperIndex - 1].Action == FrameAction.TaskWrapper)
                {
                    ParsedFrame tw = continuations[runTaskWrapperIndex - 1];

                    if (tw.TaskInstanceId == frame.TaskInstanceId)
                    {
                        continuations.Remove(tw);
                        runTaskWrapperIndex--;
                    }
                }
            }

            /*
             * Now for more complex structures. We locate the mapping for the parsed wrapped task instance to
             * its unwrapped variant. Task.RunInternal uses this technique, however in so doing it creates a
             * Task<TResult> wrapper that needs to be unwrapped to find the Task.Unwrap targeted continuation.
             * 
             * However, as the Task.Run call is structured around a lambda, it uses a Task<TResult> instead of a
             * Task to callback from when the wrapped task completes because Task.RunInternal doesn't return a
             * type but instead calls Task.InternalRun, which provides the <TResult> typed continuation.
             * 
             * - [Win32 Thread 34140] thr_1
             *  - [Queue User Work Item] Development.Elrolix.HttpMonGrabber.HttpMonGrabber::Run
             *   - [Run Task Wrapper] Development.Elrolix.HttpMonGrabber.HttpMonGrabber+<Run>d__4::MoveNext
             *    - [Task Wrapper] Development.Elrolix.HttpMonGrabber.HttpMonGrabber+<Run>d__4::MoveNext
             *      - [Task Wrapper] Development.Elrolix.HttpMonGrabber.HttpMonGrabber+<>c__DisplayClass4_0::<Run>b__0
             *        - [Task Wrapper] Development.Elrolix.HttpMonGrabber.HttpMonGrabber::ListenSniffer
             *          - [Task Wrapper] Development.Elrolix.HttpMonGrabber.HttpMonGrabber::PollForRequests
             *            - [Push Continuation] None to None
             *            - [Enqueue Task To ThreadPool] None
             *           - [Enter Async State Machine] System.Runtime.CompilerServices.AsyncValueTaskMethodBuilder`1::Start
             *            - [Get Awaiter] System.Runtime.CompilerServices.AsyncTaskMethodBuilder::get_Task
             *             - [Get Awaiter] None
             *              - [Push Continuation] System.Threading.Tasks.ContinuationResultTaskFromTask`1::InnerInvoke
             *               + [Execution Context Identified] Task_73fcd31a-c1c8-4721-8f84-89509f8bb507
             */

            Dictionary<long, long> currentWraps = new Dictionary<long, long>();

            if (runTaskWrapperIndex < (continuations.Count - 1))
            {
                for (int a = runTaskWrapperIndex + 1; a < continuations.Count; a++)
                {
                    ParsedFrame item = continuations[a];

                    switch (item.Action)
                    {
                        case FrameAction.TaskWrapper:
                            /*
                             * Track this mapping. Not this will always store
                             * the unwrapped task as the value, even if the
                             * mapping can be extended to work with further levels.
                             * 
                             * This is because the user will request the named task
                             * but we need it re-mapped so that the await continuation
                             * ends up into the correct slot.
                             */
                            currentWraps.Add(item.TaskInstanceId, item.ContinuationTaskId);
                            break;

                        case FrameAction.PushContinuation:
                            // A push that is immediately followed by a nested RunTaskWrapper for
                            // its continuation is left for that nested wrapper to deal with.
                            if (continuations.Count > (a + 1) &&
                                continuations[a + 1].Action == FrameAction.RunTaskWrapper &&
                                continuations[a + 1].TaskInstanceId == item.ContinuationTaskId)
                            {
                                /*
                                 * In this (fairly rare) case (how does a RunTaskWrapper actually end up having RunTaskWrapper as a child i hear you ask?)
                                 * we're due to manipulate the stack but we will defer to the sub frames handling it. The sequence actually
                                 * resembles the below:
                                 *
                                 * _ [Win32 Thread 46016] thr_1
                                 *   - [Queue User Work Item] None
                                 *    - [Run Task Wrapper] System.Threading.Tasks.Task::TryExecute
                                 *     - [Task Wrapper] System.Threading.Tasks.Task::TryExecute
                                 *      - [Handle Continuation] None
                                 *       - [Call Async Callback] None
                                 *        - [Run Task Wrapper] System.Runtime.CompilerServices.AsyncMethodBuilderCore+<>c::<ThrowAsync>b__7_1
                                 *         - [Task Wrapper] System.Runtime.CompilerServices.AsyncMethodBuilderCore+<>c::<ThrowAsync>b__7_1
                                 *          - [Async Callback Scheduled] None
                                 *          - [Run Task Wrapper] System.Threading.Tasks.Task::ExecuteWithThreadLocal
                                 *           - [Task Wrapper] System.Threading.Tasks.Task::ExecuteWithThreadLocal
                                 *            - [Push Continuation] None to None
                                 *            + [Enqueue Task To ThreadPool] None
                                 */
                            }

                            else
                            {
                                // IDs go through a single lookup in the map, so each one is
                                // remapped at most one level.
                                if (currentWraps.ContainsKey(item.TaskInstanceId))
                                {
                                    item.TaskInstanceId = currentWraps[item.TaskInstanceId];
                                }

                                if (currentWraps.ContainsKey(item.ContinuationTaskId))
                                {
                                    item.ContinuationTaskId = currentWraps[item.ContinuationTaskId];
                                }

                                // When there are several pushes, the last one wins as this
                                // wrapper's continuation, and each one is turned into a scheduled
                                // marker.
                                frame.ContinuationTaskId = item.TaskInstanceId;
                                item.Action = FrameAction.AsyncCallbackScheduled;
                                newContinues.Add(item);

                                if (frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.EnqueueTaskToThreadPool)
                                {
                                    frame.Children.Remove(frame.Children[0]);
                                }
                            }

                            break;

                        case FrameAction.ExecutionContextIdentified:
                            frame.ExecutionContextId = item.ExecutionContextId;
                            break;
                    }
                }
            }

            if (newContinues.Count > 0)
            {
                // The siblings before the wrapper are scanned first. After that, each ancestor
                // that has a PushContinuation sibling adds the siblings that come after it.
                this.LocateContinuations(continuations, currentWraps, newContinues, 0, runTaskWrapperIndex);

                // Climbs all the way to the root. Each level can extend the continuation chain
                // through LocateContinuations.
                for (ParsedFrame item = frame.Parent; item != null; item = item.Parent)
                {
                    ParsedFrame? grandParent = item.Parent;
                    bool pcFound = false;

                    if (grandParent != null)
                    {
                        for (int a = 0; a < grandParent.ChildCount; a++)
                        {
                            if (grandParent.Children[a].Action == FrameAction.PushContinuation)
                            {
                                pcFound = true;
                                break;
                            }
                        }
                    }

                    if (pcFound)
                    {
                        continuations = grandParent.Children;
                        runTaskWrapperIndex = continuations.IndexOf(item);

                        this.LocateContinuations(continuations, currentWraps, newContinues, runTaskWrapperIndex + 1, continuations.Count);
                    }
                }
            }

            if (newContinues.Count > 0)
            {
                // The first scheduled frame is moved to the front of the wrapper's parent.
                frame.Parent.Children.Remove(newContinues[0]);
                frame.Parent.Children.Insert(0, newContinues[0]);
            }

            if (frame.ChildCount == 1 && frame.Children[0].Action == FrameAction.EnqueueTaskToThreadPool)
            {
                // The enqueue that takes the wrapper's place inherits its continuation and
                // execution context, so that linking information survives the swap.
                frame.Children[0].ContinuationTaskId = frame.ContinuationTaskId;
                frame.Children[0].ExecutionContextId = frame.ExecutionContextId;

                return frame.Children[0];
            }

            return frame;
        }

        internal void LocateContinuations(List<ParsedFrame> peers, Dictionary<long, long> mappings, List<ParsedFrame> continuations, int start, int end)
        {
            for (int a = start; a < end; a++)
            {
                ParsedFrame item = peers[a];

                switch (item.Action)
                {
                    case FrameAction.TaskWrapper:
                        // Add throws on a duplicate wrapper ID, including IDs that were already
                        // added by the caller's earlier scan.
                        mappings.Add(item.TaskInstanceId, item.ContinuationTaskId);
                        break;

                    case FrameAction.PushContinuation:
                    case FrameAction.AsyncCallbackScheduled:
                        if (mappings.ContainsKey(item.TaskInstanceId))
                        {
                            item.TaskInstanceId = mappings[item.TaskInstanceId];
                        }

                        if (mappings.ContainsKey(item.ContinuationTaskId))
                        {
                            item.ContinuationTaskId = mappings[item.ContinuationTaskId];
                        }

                        // Only frames found after a first continuation already exists are chained.
                        // Each one is linked from the previous end of the chain and becomes the
                        // new end.
                        if (continuations.Count > 0)
                        {
                            ParsedFrame last = continuations[continuations.Count - 1];

                            last.ContinuationTaskId = item.TaskInstanceId;
                            continuations.Add(item);
                            item.Action = FrameAction.AsyncCallbackContinuationAdded;
                        }

                        break;
                }
            }
        }
    }
}
