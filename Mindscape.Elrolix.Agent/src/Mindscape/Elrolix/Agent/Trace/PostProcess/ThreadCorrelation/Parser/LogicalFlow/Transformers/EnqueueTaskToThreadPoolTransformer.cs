using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public class EnqueueTaskToThreadPoolTransformer : ILogicalFlowTransformer
    {
        public ParsedFrame Transform(ParsedFrame frame)
        {
            if (frame == null)
            {
                throw new ArgumentNullException(nameof(frame));
            }

            if (frame.Action != FrameAction.EnqueueTaskToThreadPool)
            {
                return frame;
            }

            if (frame.Parent == null)
            {
                return frame;
            }

            ParsedFrame root = frame.GetRoot();
            int count = root.ExecutionPathCount;
            int index = root.IndexOfInExecutionPath(frame);

            // An index of 0 or less means there is no previous frame. A value of -1 (not in the
            // root's path) still reaches the lookahead below, where index + 1 is 0.
            if (index > 0)
            {
                if (frame.Parent.Action == FrameAction.CodeExecution)
                {
                    // Enqueues made directly by these server write and request methods are hidden
                    // instead of being linked to a continuation.
                    if (frame.Parent.MethodInfo.FullName == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.DuplexPipeStream::WriteAsync" ||
                        frame.Parent.MethodInfo.FullName == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.DuplexPipeStream+<WriteAsync>d__24::MoveNext" ||
                        frame.Parent.MethodInfo.FullName == "Microsoft.AspNetCore.Hosting.HostingApplication::ProcessRequestAsync")
                    {
                        frame.Action = FrameAction.Ignore;
                        return frame;
                    }
                }

                ParsedFrame previousFrame = root.GetExecutionPathFrame(index - 1);

                if (previousFrame.Action == FrameAction.PushContinuation && 
                    previousFrame.TaskInstanceId == frame.TaskInstanceId)
                {
                    // The pushed continuation's target moves onto the enqueue, and the push itself
                    // becomes the scheduled marker.
                    frame.ContinuationTaskId = previousFrame.ContinuationTaskId;
                    previousFrame.Action = FrameAction.AsyncCallbackScheduled;

                    if (count > (index + 1))
                    {
                        ParsedFrame nextFrame = root.GetExecutionPathFrame(index + 1);

                        // A scheduled frame straight after the enqueue is demoted to a
                        // continuation-added frame and linked from the new marker.
                        if (nextFrame.Action == FrameAction.AsyncCallbackScheduled)
                        {
                            nextFrame.Action = FrameAction.AsyncCallbackContinuationAdded;
                            previousFrame.ContinuationTaskId = nextFrame.TaskInstanceId;
                        }
                    }
                }
            }

            if (count > (index + 1))
            {
                ParsedFrame nextFrame = root.GetExecutionPathFrame(index + 1);

                /*
                 * Handle the case where the callback and continuation are both executed
                 * on the same thread in sequence. Easy detection in the scenario shown below.
                 *
                 * _ [Win32 Thread 7376] thr_1
                 *   - [QueueUserWorkItem] Microsoft.AspNetCore.Hosting.Internal.WebHost::StopInternal
                 *     - [Enqueue Task To ThreadPool] None
                 *     + [AsyncCallbackScheduled] None
                 */
                if (nextFrame.Action == FrameAction.CompletesTask && nextFrame.ChildCount == 1 && nextFrame.Children[0].Action == FrameAction.PushContinuation)
                {
                    frame.ContinuationTaskId = nextFrame.Children[0].TaskInstanceId;
                    // The CompletesTask wraps the enqueue as its only child and is returned, so
                    // the caller puts it in the enqueue's place. The push child's task ID has
                    // already been copied onto the enqueue.
                    nextFrame.Children.Remove(nextFrame.Children[0]);
                    nextFrame.Parent.Children.Remove(nextFrame);
                    nextFrame.Parent = frame.Parent;
                    nextFrame.Children.Add(frame);
                    frame.Parent = nextFrame;

                    return nextFrame;
                }
                /*
                 * This is an odd special case. Just forget about the AsyncCallbackScheduled here and
                 * move it up into place.
                 *
                 * _ [Win32 Thread 19004] thr_1
                 *   - [QueueUserWorkItem] Microsoft.AspNetCore.Authorization.Policy.AuthorizationMiddlewareResultHandler+<HandleAsync>d__2::MoveNext
                 *     - [Enqueue Task To ThreadPool] System.Linq.Enumerable+<SelectManyIterator>d__17`2<System.__Canon,System.__Canon>::MoveNext
                 *     + [AsyncCallbackScheduled] System.Linq.Enumerable+<SelectManyIterator>d__17`2<System.__Canon,System.__Canon>::MoveNext
                 */
                else if (nextFrame.Action == FrameAction.AsyncCallbackScheduled)
                {
                    // The scheduled frame is detached and returned in place of the enqueue, which
                    // is no longer used in the result.
                    nextFrame.Parent.Children.Remove(nextFrame);
                    nextFrame.Parent = frame.Parent;

                    return nextFrame;
                }
                else if (nextFrame.Action == FrameAction.PushContinuation)
                {
                    frame.ContinuationTaskId = nextFrame.ContinuationTaskId;
                    nextFrame.Parent.Children.Remove(nextFrame);
                }

                /*
                 * There are two cases we're expecting to match for now:
                 * 
                 * _ [Win32 Thread 31700] thr_1
                 *  - [QueueUserWorkItem] System.Net.Sockets.SocketAsyncContext::PerformSyncOperation
                 *   - [Push Continuation] None to None
                 *    - [Enqueue Task To ThreadPool] None
                 *     - [Enter Async State Machine] System.Net.Sockets.SocketAsyncContext+TransferOperation`1::System.Threading.Tasks.Sources.IValueTaskSource.OnCompleted
                 *      - [Get Awaiter] None
                 *       - [Set Value Continuation] None
                 *        + [Async Callback Continuation Added] None
                 * _ [Win32 Thread 32096] thr_1
                 *  - [Queue User Work Item] None
                 *   - [Resolve Awaiter] None
                 *    - [Continue In State Machine] None
                 *     - [Get Awaiter] System.Runtime.CompilerServices.TaskAwaiter::GetResult
                 *      - [Set Awaiter Continuation] None
                 *       - [Async Callback Continuation Added] None
                 *        - [Push Continuation] System.Threading.Tasks.Task`1::TrySetResult
                 *         + [Execution Context Identified] Task_5727cefd-4c03-4831-becf-24198a6f40a1
                 *           - [Enqueue Task To ThreadPool] None
                 *            + [Async Callback Scheduled] None
                 * _ [Win32 Thread 15764] <WEIRD CASE: Object instance Id is zero>
                 *  - [Queue User Work Item] None
                 *   - [Enter Thread from ThreadPool] None
                 *    - [Push Continuation To TP Thread] None
                 *     - [Handle Continuation] None
                 *      - [Call Async Callback] None
                 *       - [Enter Async State Machine] None
                 *        - [Async Method Continues In State Machine] None
                 *         - [Get Awaiter] System.Runtime.CompilerServices.TaskAwaiter::GetResult
                 *        + [Async Callback Continuation Added] Task_76257ac2-4c1e-45ba-8a19-f00dddedd1b0
                 */

                if (frame.OwningTrace.RuntimeDetails?.RuntimeVersion.Major >= 6 &&
                    frame.ContinuationTaskId == 0 && 
                    count > (index + 2))
                {
                    ParsedFrame addAsyncCb = root.GetExecutionPathFrame(index + 2);

                    if (addAsyncCb.Action == FrameAction.AsyncCallbackScheduled)
                    {
                        addAsyncCb.Parent.Children.Remove(addAsyncCb);
                        addAsyncCb.Parent = frame.Parent;

                        return addAsyncCb;
                    }
                }
            }

            return frame;
        }
    }
}
