/*
 * Scans one logical flow's execution path once, at construction, and sorts its frames into the
 * data used to link work across threads: task ids, execution context ids, IO correlation ids, MCP
 * correlation ids, state machines, thread entry and exit points, and completion frames keyed by
 * task id. A second pass builds AsyncContinuations, which maps each root frame (async callback
 * scheduled, multi-await, multi-awaiter, continue-with) to a chain of later frames. Chains are
 * linked by matching each link's ContinuationTaskId to the next frame's TaskInstanceId. Tasks
 * found above an entry point, or enqueued to the thread pool by inlined state machines, are marked
 * ignored and cut chains short. Within this class, only IgnoreBackgroundTask changes the
 * collections after construction.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public class CorrelationFragment
    {
        /// <summary>
        /// Stamps the fragment with the local clock through DateTime.Now; the internal overload
        /// lets a caller supply the creation time instead.
        /// </summary>
        public CorrelationFragment(ParsedFrame logicalFlow) : this(logicalFlow, DateTime.Now) { }
        internal CorrelationFragment(ParsedFrame logicalFlow, DateTime createdAt)
        {
            LogicalFlow = logicalFlow;
            Trace = logicalFlow.OwningTrace;
            // Defaults to version 3.1 and is replaced by the trace's own runtime version only when
            // runtime details are present.
            RuntimeVersion = new Version(3, 1);
            if (Trace.RuntimeDetails != null)
            {
                RuntimeVersion = Trace.RuntimeDetails.RuntimeVersion;
            }

            ExecutionContextIds = new List<long>();
            CorrelationIds = new List<long>();
            IgnoredTaskIds = new List<long>();
            ThreadPoolTasks = new List<long>();
            BackgroundActivityTasks = new List<long>();
            StateMachines = new List<AsyncStateMachineInfo>();
            ExecutionStages = new List<AsyncStateMachineExecutionStage>();
            CompletionTimestamps = new Dictionary<long, ParsedFrame>();
            ThreadExitPoints = new List<ThreadExitPoint>();
            ThreadEntryPoints = new List<ThreadEntryPoint>();
            MultiAwaits = new List<ParsedFrame>();
            ContinueWiths = new List<ParsedFrame>();
            IOCompletions = new List<ParsedFrame>();
            SequenceNo = Trace.SequenceNo;

            if (LogicalFlow != null)
            {
                // The path must be built before it is copied, because every later scan indexes
                // this array. The chain walkers map a frame back to its position with
                // LogicalFlow.IndexOfInExecutionPath, so the copy must match the flow's own path
                // order.
                LogicalFlow.BuildExecutionPath();
                ExecutionPath = LogicalFlow.CopyExecutionPathToArray();
            }
            else
            {
                ExecutionPath = [];
            }

            // Initial capacity is capped at 32 so a long path does not preallocate a large set;
            // the set still grows past that as ids are added.
            TaskIds = new HashSet<long>(Math.Min(ExecutionPath.Length, 32));
            // Ordinal comparison makes MCP ids match exactly and case-sensitively.
            McpCorrelationIds = new HashSet<string>(StringComparer.Ordinal);

            CreatedAt = createdAt;

            // Runs last because it reads ExecutionPath and fills the collections created above.
            BuildInternalCollections();
        }

        public ParsedFrame LogicalFlow { get; }
        public ParsedFrame[] ExecutionPath { get; }
        public ITraceDetails Trace { get; }
        public int SequenceNo { get; }

        public ProcessType ProcessType { get; set; }
        public Dictionary<string, string> Metadata { get; set; }
        public Version RuntimeVersion { get; set; }

        public int ProcessId => Trace.ProcessId;
        public int ThreadId => Trace.ThreadId;
        public string ApiKey => Trace.ApiKey;
        public string Key => Trace.Key;
        public ulong OperationId => Trace.OperationId;
        public bool OperationIdConflict => Trace.OperationIdConflict;
        public DateTime CreatedAt { get; }

        public List<long> ExecutionContextIds { get; }
        public List<long> BackgroundActivityTasks { get; }
        public List<long> ThreadPoolTasks { get; }
        public List<long> CorrelationIds { get; }
        public List<long> IgnoredTaskIds { get; }
        public HashSet<long> TaskIds { get; }
        public HashSet<string> McpCorrelationIds { get; }
        public List<AsyncStateMachineInfo> StateMachines { get; }
        public List<AsyncStateMachineExecutionStage> ExecutionStages { get; }
        public List<ThreadExitPoint> ThreadExitPoints { get; }
        public List<ThreadEntryPoint> ThreadEntryPoints { get; }
        public Dictionary<ParsedFrame, List<ParsedFrame>> AsyncContinuations { get; private set; }
        public Dictionary<long, ParsedFrame> CompletionTimestamps { get; }
        public List<ParsedFrame> MultiAwaits { get; }
        public List<ParsedFrame> ContinueWiths { get; }
        public List<ParsedFrame> IOCompletions { get; }

        public bool ContainsEntrypoint { get; private set; }
        public bool ContainsAutomaticRequestStart { get; private set; }
        public bool ContainsAutomaticRequestCompletion { get; private set; }
        public long AutomaticRequestStartedAt { get; private set; }
        public long AutomaticRequestCompletedAt { get; private set; }

        public bool Inlined
        {
            get
            {
                // True only when the fragment holds none of the cross-thread links listed here.
                // TaskIds, StateMachines, ThreadPoolTasks and BackgroundActivityTasks are not
                // checked, so a fragment with only those still counts as inlined.
                // AsyncContinuations is assigned during construction, so this is only read after
                // it exists.
                return ExecutionContextIds.Count == 0
                    && ExecutionStages.Count == 0
                    && AsyncContinuations.Count == 0
                    && CompletionTimestamps.Count == 0
                    && ThreadExitPoints.Count == 0
                    && ThreadEntryPoints.Count == 0
                    && CorrelationIds.Count == 0
                    && McpCorrelationIds.Count == 0
                    && ContainsAutomaticRequestStart == false
                    && ContainsAutomaticRequestCompletion == false;
            }
        }

        /// <summary>
        /// Runs in two phases. The first loop sorts every frame by action and gathers candidate
        /// chain roots into local lists. The second computes ignored tasks and then builds
        /// AsyncContinuations from those roots, using the ignored tasks to shorten chains.
        /// </summary>
        private void BuildInternalCollections()
        {
            // entryPoint keeps the first EntryPoint or AutomaticRequestStarted frame in path
            // order. The lists stay null until a matching frame appears, so a path without such
            // frames allocates nothing.
            ParsedFrame entryPoint = null;
            List<ParsedFrame> asyncCallbackFrames = null;
            List<ParsedFrame> getAwaiterFrames = null;
            List<ParsedFrame> continueWithFrames = null;
            List<ParsedFrame> stateMachineFrames = null;

            // Collect some basic things first
            for (int i = 0; i < ExecutionPath.Length; i++)
            {
                ParsedFrame fragmentFrame = ExecutionPath[i];

                // A TaskInstanceId of zero means the frame belongs to no task, so it is not
                // recorded.
                if (fragmentFrame.TaskInstanceId != 0)
                {
                    TaskIds.Add(fragmentFrame.TaskInstanceId);
                }

                if (fragmentFrame.EntryPointDetails != null)
                {
                    ThreadEntryPoints.Add(fragmentFrame.EntryPointDetails);
                }

                switch (fragmentFrame.Action)
                {
                    case FrameAction.McpRequestStarted:
                    case FrameAction.McpRequestCompleted:
                    case FrameAction.McpToolStarted:
                    case FrameAction.McpToolCompleted:
                        if (!string.IsNullOrEmpty(fragmentFrame.McpCorrelationId))
                        {
                            McpCorrelationIds.Add(fragmentFrame.McpCorrelationId);
                        }
                        break;

                    case FrameAction.AutomaticRequestStarted:
                        ContainsAutomaticRequestStart = true;
                        // If several request-start frames occur, the timestamp of the last one is
                        // kept, while entryPoint still keeps the first.
                        AutomaticRequestStartedAt = fragmentFrame.Timestamp;

                        if (entryPoint == null)
                            entryPoint = fragmentFrame;
                        break;

                    case FrameAction.AutomaticRequestCompleted:
                        ContainsAutomaticRequestCompletion = true;
                        AutomaticRequestCompletedAt = fragmentFrame.Timestamp;
                        break;

                    case FrameAction.EntryPoint:
                        if (entryPoint == null)
                            entryPoint = fragmentFrame;
                        break;

                    case FrameAction.CallbackExecution:
                    case FrameAction.ExecutionContextIdentified:
                        // AddExecutionContext drops zero ids and ids already recorded.
                        AddExecutionContext(fragmentFrame.ExecutionContextId);
                        break;

                    case FrameAction.StateMachineEntry:
                        // Only non-inlined state machines with a real task id are kept. Inlined
                        // ones are gathered separately so phase two can mark the tasks they
                        // enqueue as ignored.
                        if (fragmentFrame.StateMachine != null && fragmentFrame.StateMachine.TaskInstanceId != 0 && !fragmentFrame.StateMachine.Inlined)
                        {
                            StateMachines.Add(fragmentFrame.StateMachine);
                        }
                        if (fragmentFrame.StateMachine?.Inlined == true)
                        {
                            (stateMachineFrames ??= new List<ParsedFrame>()).Add(fragmentFrame);
                        }
                        break;

                    case FrameAction.StateMachineExecutionStage:
                        AddExecutionContext(fragmentFrame.ExecutionContextId);
                        if (fragmentFrame.ExecutionStage != null)
                        {
                            ExecutionStages.Add(fragmentFrame.ExecutionStage);
                        }
                        break;

                    case FrameAction.StateMachineExecutedToCompletion:
                        AddExecutionContext(fragmentFrame.ExecutionContextId);
                        if (fragmentFrame.ExecutionStage != null)
                        {
                            ExecutionStages.Add(fragmentFrame.ExecutionStage);
                        }
                        // Keyed by task id, so a later completion frame for the same task replaces
                        // an earlier one.
                        CompletionTimestamps[fragmentFrame.TaskInstanceId] = fragmentFrame;
                        break;

                    case FrameAction.ThreadExit:
                        if (fragmentFrame.ExitPointDetails != null)
                        {
                            ThreadExitPoints.Add(fragmentFrame.ExitPointDetails);
                        }
                        break;

                    case FrameAction.MultiAwaitCallbackScheduled:
                        MultiAwaits.Add(fragmentFrame);
                        break;

                    case FrameAction.GetMultiAwaiter:
                        (getAwaiterFrames ??= new List<ParsedFrame>()).Add(fragmentFrame);
                        break;

                    case FrameAction.AsyncCallbackScheduled:
                        (asyncCallbackFrames ??= new List<ParsedFrame>()).Add(fragmentFrame);
                        break;

                    case FrameAction.AsyncContinuationContinueWith:
                        ContinueWiths.Add(fragmentFrame);
                        (continueWithFrames ??= new List<ParsedFrame>()).Add(fragmentFrame);
                        break;

                    case FrameAction.IOCallbackCompleted:
                        IOCompletions.Add(fragmentFrame);
                        // The method call's instance id serves as the correlation id. Both the
                        // scheduled and completed frames add it, so one IO operation seen both
                        // ways adds the same id twice.
                        CorrelationIds.Add((long)fragmentFrame.MethodCall.InstanceId);
                        break;

                    case FrameAction.IOCallbackScheduled:
                        CorrelationIds.Add((long)fragmentFrame.MethodCall.InstanceId);
                        break;

                    case FrameAction.BackgroundActivity:
                        // Deduplicated and limited to positive task ids, unlike ThreadPoolTasks
                        // below, which takes every id as it comes.
                        if (fragmentFrame.TaskInstanceId > 0 && !BackgroundActivityTasks.Contains(fragmentFrame.TaskInstanceId))
                        {
                            BackgroundActivityTasks.Add(fragmentFrame.TaskInstanceId);
                        }
                        break;

                    case FrameAction.CompletesTask:
                        CompletionTimestamps[fragmentFrame.TaskInstanceId] = fragmentFrame;
                        break;

                    case FrameAction.TimerCallbackCompletesTask:
                        // Timer callbacks are keyed by the method call's instance id rather than
                        // by the frame's task id.
                        CompletionTimestamps[(long)fragmentFrame.MethodCall.InstanceId] = fragmentFrame;
                        break;

                    case FrameAction.EnqueueTaskToThreadPool:
                        ThreadPoolTasks.Add(fragmentFrame.TaskInstanceId);
                        break;
                }
            }


            // AsyncContinuations must be initialized to the full 
            // size immediately in order to improve performance
            int arrayCapacity = (asyncCallbackFrames?.Count ?? 0) + MultiAwaits.Count + (getAwaiterFrames?.Count ?? 0) + (continueWithFrames?.Count ?? 0);
            // Each root adds at most one entry, so the sum of all four root sources is an upper
            // bound. For example, 2 async callbacks, 1 multi-await, 0 awaiters and 3
            // continue-withs give a capacity of 6.
            AsyncContinuations = new Dictionary<ParsedFrame, List<ParsedFrame>>(arrayCapacity);
            ContainsEntrypoint = entryPoint != null;

            // Now collect additional async root frames ignoring background tasks
            // that associated with async requests entry points
            if (ContainsEntrypoint)
            {
                ParsedFrame callbackScheduled;
                // Walks up from the entry point through every ancestor. Any task seen there is
                // ignored, so continuation chains stop before reaching the work that led into the
                // request entry.
                for (callbackScheduled = entryPoint.Parent; callbackScheduled != null; callbackScheduled = callbackScheduled.Parent)
                {
                    if (callbackScheduled.TaskInstanceId != 0 && !IgnoredTaskIds.Contains(callbackScheduled.TaskInstanceId))
                    {
                        IgnoredTaskIds.Add(callbackScheduled.TaskInstanceId);
                    }
                }
            }
            else if (stateMachineFrames != null)
            {
                // Used only when there is no entry point. Any task an inlined state machine's path
                // enqueues to the thread pool is ignored.
                foreach (ParsedFrame stateMachineFrame in stateMachineFrames)
                {
                    for (int stateMachineFrameIndex = 0; stateMachineFrameIndex < stateMachineFrame.ExecutionPathCount; stateMachineFrameIndex++)
                    {
                        ParsedFrame callbackScheduled = stateMachineFrame.GetExecutionPathFrame(stateMachineFrameIndex);

                        if (callbackScheduled.Action == FrameAction.EnqueueTaskToThreadPool)
                        {
                            IgnoredTaskIds.Add(callbackScheduled.TaskInstanceId);
                        }
                    }
                }
            }

            // Finally, build AsyncContinuations dictionary
            if (asyncCallbackFrames != null)
            {
                foreach (ParsedFrame asyncCallbackScheduled in asyncCallbackFrames)
                {
                    List<ParsedFrame> continuations = IdentifyContinuationChain(asyncCallbackScheduled);

                    if (continuations.Count > 0)
                    {
                        // A one-frame chain made only of the root, where the root's task and
                        // continuation ids are equal, is left out of AsyncContinuations.
                        if (continuations.Count == 1 && continuations[0] == asyncCallbackScheduled && asyncCallbackScheduled.TaskInstanceId == asyncCallbackScheduled.ContinuationTaskId)
                        {
                            // Most likely this is a Delay call; ignore this as it's not legitimate for the Continuation Chains section
                        }
                        else
                        {
                            // Stop where a continuation task is an ignored task
                            if (IgnoredTaskIds.Count > 0)
                            {
                                // The chain is truncated at the first link whose continuation task
                                // is ignored. For example, links [A, B, C] where B continues an
                                // ignored task become [A]. A chain cut to zero links is still
                                // added.
                                for (int index = 0; index < continuations.Count; index++)
                                {
                                    if (IgnoredTaskIds.Contains(continuations[index].ContinuationTaskId))
                                    {
                                        continuations.RemoveRange(index, continuations.Count - index);
                                        break;
                                    }
                                }
                            }
                            AsyncContinuations.Add(asyncCallbackScheduled, continuations);
                        }
                    }
                }
            }

            foreach (ParsedFrame multiAwait in MultiAwaits)
            {
                // Multi-await roots map to a null chain, so readers of AsyncContinuations must
                // allow null values.
                AsyncContinuations.Add(multiAwait, null);
            }

            if (getAwaiterFrames != null)
            {
                foreach (ParsedFrame getAwaiter in getAwaiterFrames)
                {
                    // Roots whose chain comes back empty after the last link is trimmed are not
                    // added.
                    List<ParsedFrame> multiAwaitAsyncChain = IdentifyMultiAwaitChain(getAwaiter);
                    if (multiAwaitAsyncChain.Count > 0)
                    {
                        AsyncContinuations.Add(getAwaiter, multiAwaitAsyncChain);
                    }
                }
            }

            // Now group Continue-Withs into their own Async Continuation Chains (starting with root continue withs)
            while ((continueWithFrames?.Count ?? 0) > 0)
            {
                // Roots are taken first in, first out. Chained continue-withs found below are
                // removed from this queue, so they do not start chains of their own.
                ParsedFrame continueWith = continueWithFrames[0];
                continueWithFrames.RemoveAt(0);

                // The sibling scan below needs Parent.Children, so a frame without a parent is
                // skipped.
                if (continueWith.Parent == null) continue;

                List<ParsedFrame> continuations = IdentifyContinueWithChain(continueWith);
                // Scans the siblings that follow the continue-with under the same parent, skipping
                // known in-between calls and appending further chained continue-withs until some
                // other action appears.
                int flowIndex = continueWith.Parent.Children.IndexOf(continueWith);

                for (int i = flowIndex + 1; i < continueWith.Parent.Children.Count; i++)
                {
                    if (continueWith.Parent.Children[i].Action == FrameAction.ExecutionContextIdentified)
                    {
                        // In 3.0 there is TaskCompletionSource._SetResultUnsafe(!!0,task_Mint43)[System.Private.CoreLib] between the
                        // continuer and continuee
                        continue;
                    }
                    else if (continueWith.Parent.Children[i].Action == FrameAction.CodeExecution 
                        && continueWith.Parent.Children[i].MethodInfo.FullName == "System.Threading.Tasks.TaskCompletionSource`1::get_Task")
                    {
                        // This is a drive by call and often happens between the continuer and the continuee
                        continue;
                    }
                    else if (continueWith.Parent.Children[i].Action == FrameAction.AsyncContinuationContinueWith
                        && continueWith.Parent.Children[i].ContinuationTaskId != 0)
                    {
                        // Chained continue-withs
                        continuations.Add(continueWith.Parent.Children[i]);
                        continueWithFrames.Remove(continueWith.Parent.Children[i]);
                        continue;
                    }

                    // If we hit a callback scheduled or other action that is not a ContinueWith, we are done
                    // as the continue with chain has ended
                    break;
                }

                // A chain with only one link is not kept as a continue-with chain.
                if (continuations.Count > 1)
                {
                    AsyncContinuations.Add(continueWith, continuations);
                }
            }
        }

        /// <summary>
        /// Uses a linear Contains check, so ids keep first-seen order without duplicates.
        /// </summary>
        private void AddExecutionContext(long executionContextId)
        {
            if (executionContextId != 0 && !ExecutionContextIds.Contains(executionContextId))
            {
                ExecutionContextIds.Add(executionContextId);
            }
        }

        /// <summary>
        /// Marks the task as ignored and, if it was queued to the thread pool, moves it to
        /// BackgroundActivityTasks. Ignored tasks are read only during construction, so calling
        /// this afterwards does not change AsyncContinuations.
        /// </summary>
        internal void IgnoreBackgroundTask(long taskId)
        {
            IgnoredTaskIds.Add(taskId);
            if (ThreadPoolTasks.Contains(taskId))
            {
                ThreadPoolTasks.Remove(taskId);
                BackgroundActivityTasks.Add(taskId);
            }
        }

        /// <summary>
        /// Walks forward from the root. It appends each AsyncCallbackContinuationAdded or
        /// PushContinuation frame whose TaskInstanceId equals the previous link's
        /// ContinuationTaskId. For example, if the root continues task 7, the next frame on task 7
        /// joins, and the walk then looks for that frame's continuation task. It can also rewrite
        /// fields on the frames it visits.
        /// </summary>
        private List<ParsedFrame> IdentifyContinuationChain(ParsedFrame root)
        {
            List<ParsedFrame> continuations = new List<ParsedFrame>();
            ParsedFrame fragmentFrame = root;

            int index = LogicalFlow.IndexOfInExecutionPath(root);

            // Capture "get_Awaiter" frames which are actually part of the AsyncCallbackChain below
            if (index > 0)
            {
                // A GetAwaiter frame just before the root on the same task is put at the front of
                // the chain. Its ContinuationTaskId is set to the root's task so it reads as a
                // linked step.
                ParsedFrame getAwaiter = ExecutionPath[index - 1];
                if (getAwaiter.Action == FrameAction.GetAwaiter && getAwaiter.TaskInstanceId == root.TaskInstanceId)
                {
                    ExecutionPath[index - 1].ContinuationTaskId = root.TaskInstanceId;
                    continuations.Add(ExecutionPath[index - 1]);
                }
            }

            // The root itself is a link only if it names a continuation task.
            if (root.ContinuationTaskId != 0)
            {
                continuations.Add(root);
            }

            for (int i = index + 1; i < ExecutionPath.Length; i++)
            {
                // Break at next callback scheduled, unrelated callback-continuation-added
                ParsedFrame frame = ExecutionPath[i];
                // Another callback-scheduled frame whose task and continuation ids match begins a
                // separate chain, so the walk stops there.
                if (frame.Action == FrameAction.AsyncCallbackScheduled && frame.TaskInstanceId == frame.ContinuationTaskId)
                {
                    break;
                }

                // .NET 4.6.2 initial drive-by call to TaskAwaiter.set_Task
                if (fragmentFrame == root && root.ContinuationTaskId == 0 && frame.TaskInstanceId == root.TaskInstanceId)
                {
                    frame.TaskInstanceId = frame.ContinuationTaskId;
                    break;
                }

                if (frame.Action == FrameAction.AsyncCallbackContinuationAdded || frame.Action == FrameAction.PushContinuation)
                {
                    if (fragmentFrame.ContinuationTaskId == frame.TaskInstanceId)
                    {
                        if (frame.Action == FrameAction.PushContinuation)
                        {
                            // Simple continuations like Task.WhenAny will call AddCompletionAction rather than AddContinuation, 
                            // but create it's own AsyncCallbackScheduled that will result in task completion which is equivalent
                            // to FrameAction.AsyncCallbackContinuationAdded. But when already in an async continuation chain from an 
                            // entry point or continue with, just ignore it
                            if (ContainsEntrypoint == true) continue;
                            // The shared frame's action is rewritten, so later readers of this
                            // frame see AsyncCallbackContinuationAdded.
                            frame.Action = FrameAction.AsyncCallbackContinuationAdded;
                        }
                        continuations.Add(frame);
                        fragmentFrame = frame;
                    }
                }
                // Ignore PushCompletion that may come out of order from multithreaded parsing
            }

            return continuations;
        }

        /// <summary>
        /// Uses the same linking rule as IdentifyContinuationChain, but accepts PushContinuation or
        /// AsyncCallbackScheduled frames and always scans to the end of the path. The caller then
        /// appends chained sibling continue-withs.
        /// </summary>
        private List<ParsedFrame> IdentifyContinueWithChain(ParsedFrame root)
        {
            List<ParsedFrame> continuations = new List<ParsedFrame>();
            ParsedFrame fragmentFrame = root;

            int flowIndex = LogicalFlow.IndexOfInExecutionPath(root);

            if (root.ContinuationTaskId != 0)
            {
                continuations.Add(root);
            }

            for (int i = flowIndex + 1; i < ExecutionPath.Length; i++)
            {
                ParsedFrame frame = ExecutionPath[i];

                if (frame.Action == FrameAction.PushContinuation || frame.Action == FrameAction.AsyncCallbackScheduled)
                {
                    if (fragmentFrame.ContinuationTaskId == frame.TaskInstanceId)
                    {
                        continuations.Add(frame);
                        fragmentFrame = frame;
                    }
                }
            }

            return continuations;
        }

        /// <summary>
        /// Links PushContinuation, AsyncCallbackScheduled and AsyncCallbackContinuationAdded frames
        /// by the same task-id rule, starting from a multi-awaiter frame. The root itself is never
        /// part of the chain.
        /// </summary>
        private List<ParsedFrame> IdentifyMultiAwaitChain(ParsedFrame root)
        {
            List<ParsedFrame> continuations = new List<ParsedFrame>();
            ParsedFrame fragmentFrame = root;

            int flowIndex = LogicalFlow.IndexOfInExecutionPath(root);

            for (int i = flowIndex + 1; i < ExecutionPath.Length; i++)
            {
                // Break at next callback scheduled, unrelated callback-continuation-added
                ParsedFrame frame = ExecutionPath[i];

                if (frame.Action == FrameAction.PushContinuation || frame.Action == FrameAction.AsyncCallbackScheduled || frame.Action == FrameAction.AsyncCallbackContinuationAdded)
                {
                    if (fragmentFrame.ContinuationTaskId == frame.TaskInstanceId)
                    {
                        continuations.Add(frame);
                        fragmentFrame = frame;
                    }
                }
                // Ignore PushCompletion that may come out of order from multithreaded parsing
            }

            if (continuations.Count > 0)
            {
                // Get_Awaiter discovery may pickup a separate Get_Awaiter() call that doesn't belong in the chain
                // as it's scheduled by TaskCompletionSource._SetResultUnsafe() concurrently, 
                // so we remove it to be certain. This is not needed for the GetResult chain.
                continuations.RemoveAt(continuations.Count - 1);
            }

            return continuations;
        }

    }

}
