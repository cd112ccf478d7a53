using System;
using System.Buffers;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

/// <summary>
///     Converts a <see cref="LogicalExecutionFlow" /> into the final <see cref="DetailsBundle" /> output format.
/// </summary>
public class ExecutionFlowBundleWriter : IExecutionFlowBundleWriter
{
    /// <summary>
    ///     The minimum amount of time spent by the agent queuing and dequeueing tasks before we can consider
    ///     it as a separate call for display purposes.
    /// </summary>
    private const int MinimumAwaiterTimeInMillis = 5;

    /// <summary>
    ///     The micro sleep threshold in micros.
    /// </summary>
    private const int MicroSleepThresholdInMicros = 1500;

    /// <summary>
    ///     The system state machine namespaces.
    /// </summary>
    private static readonly string[] SystemStateMachineNamespaces = new[]
    {
        "System.", "Microsoft.", "Mindscape.Elrolix4Net."
    };

    /// <summary>
    ///     Writes the bundle.
    /// </summary>
    /// <param name="flow">The flow.</param>
    /// <returns>An ExecutionFlowBundleWriterResult.</returns>
    /// <exception cref="System.ArgumentNullException">flow</exception>
    /// <exception cref="Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.InvalidExceptionFlowException">Execution flow has not completed</exception>
    /// <exception cref="Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.InvalidExceptionFlowException">Execution flow has no sequence</exception>
    /// <exception cref="Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.InvalidExceptionFlowException">Execution flow has a sequence with no steps</exception>
    /// <exception cref="Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.InvalidExceptionFlowException">Query metadata {query} was not found in its owning trace</exception>
    /// <exception cref="Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.InvalidExceptionFlowException">External-call metadata {call} was not found in its owning trace</exception>
    /// <exception cref="System.NotSupportedException">Call type {step.Frame.CallType} is not supported</exception>
    /// <exception cref="System.NotImplementedException">Action {step.Frame.Action} is not implemented</exception>
    public ExecutionFlowBundleWriterResult WriteBundle(LogicalExecutionFlow flow)
    {
        if (flow == null)
        {
            throw new ArgumentNullException(nameof(flow));
        }

        if (!flow.Completed)
        {
            throw new InvalidExceptionFlowException("Execution flow has not completed");
        }

        if (flow.Sequence == null)
        {
            throw new InvalidExceptionFlowException("Execution flow has no sequence");
        }

        if (flow.Sequence.Count == 0)
        {
            throw new InvalidExceptionFlowException("Execution flow has a sequence with no steps");
        }

        int expectedCallCount = flow.Sequence.Count;

        TraceDetails trace;

        // Try to preserve the input thread correlation method for the purposes of distinguishing from explicit logical flows
        if (flow.Origin.ContainsAutomaticRequestStart || flow.Origin.Trace is HttpTraceDetails)
        {
            trace = new HttpTraceDetails(flow.Origin.ProcessId, flow.Origin.ThreadId, flow.Origin.SequenceNo,
                flow.Origin.ApiKey)
            {
                Frequency = flow.Origin.Trace.Frequency,
                LanguageType = flow.Origin.Trace.LanguageType,
                RuntimeDetails = flow.Origin.Trace.RuntimeDetails,
                OperationId = flow.Origin.OperationId,
                OperationIdConflict = flow.Origin.OperationIdConflict,
                // The request the profiler reported for the origin thread is kept; the transformers
                // may refine it from the request's frames.
                Url = (flow.Origin.Trace as HttpTraceDetails)?.Url,
                Verb = (flow.Origin.Trace as HttpTraceDetails)?.Verb,
                StatusCode = (flow.Origin.Trace as HttpTraceDetails)?.StatusCode ?? 0,
            };
        }
        else
        {
            trace = new TraceDetails(flow.Origin.ProcessId, flow.Origin.ThreadId, flow.Origin.SequenceNo,
                flow.Origin.ApiKey)
            {
                Frequency = flow.Origin.Trace.Frequency,
                LanguageType = flow.Origin.Trace.LanguageType,
                RuntimeDetails = flow.Origin.Trace.RuntimeDetails,
                OperationId = flow.Origin.OperationId,
                OperationIdConflict = flow.Origin.OperationIdConflict
            };
        }

        trace.EnsureCapacity(expectedCallCount, expectedCallCount);

        // Defer index rebuilds while calls are inserted and removed here, eager rebuilds
        // make bundle generation quadratic for large flows
        trace.BeginDeferredCallIndexUpdates();

        // This is the mapping between the override parser callKeys and the 
        // IDs we assign each profiled call. These are handed back up to our
        // intermediary layers to assist with the bottom-up analysis they perform
        ExecutionFlowCallMapping callMapping = new(expectedCallCount);

        DetailsBundle bundle = new(trace) { ProcessType = flow.Origin.ProcessType, Metadata = flow.Origin.Metadata };
        List<ProfiledCall> calls = new(expectedCallCount);
        Dictionary<int, int> outputCallOrdinalMap = new(expectedCallCount);
        ParentRelationshipMap parentRelationshipMap = new(expectedCallCount);
        Dictionary<ProfiledQueryInfo, int> queryInfoMapping = new();
        Dictionary<ProfiledExternalCallInfo, int> externalCallInfoMapping = new();

        // Starting set of "injected" method info IDs this algorithm uses when describing synthetic calls,
        // raised above any method ID seen in the flow.
        int nextInjectedFunctionId = 100000;
        int backgroundRequestRootCallId = 0;
        long automaticRequestCompletedTimestamp = 0;

        // This is a pre-pass over the whole sequence. The request-completed timestamp must be
        // known before the AutomaticRequestStarted call is emitted. Synthetic function IDs must
        // also start above every real FunctionId, so a synthetic method info never collides with a
        // profiled one.
        for (int i = 0; i < flow.Sequence.Count; i++)
        {
            ParsedFrame frame = flow.Sequence[i].Frame;
            if (frame.Action == FrameAction.AutomaticRequestCompleted)
            {
                // The latest completion wins when several AutomaticRequestCompleted frames are
                // present.
                automaticRequestCompletedTimestamp = Math.Max(automaticRequestCompletedTimestamp, frame.Timestamp);
            }

            if (frame.CallType == ProfiledCallType.Method)
            {
                // This raises the floor for synthetic IDs. Each synthetic method then takes
                // ++nextInjectedFunctionId, so the first one is max(100000, highest seen) + 1.
                nextInjectedFunctionId = Math.Max(nextInjectedFunctionId, frame.MethodInfo.FunctionId);
            }
        }

        for (int r = 0; r < flow.Sequence.Count; r++)
        {
            var step = flow.Sequence[r];

            switch (step.Frame.CallType)
            {
                case ProfiledCallType.Exception:
                    break;
                case ProfiledCallType.Method:
                    if (trace.FindMethodInfo(step.Frame.MethodInfo.FunctionId) == null)
                    {
                        trace.Add(step.Frame.MethodInfo);
                    }

                    int parentId = ResolveParentId(flow.Sequence, r, step.Frame, callMapping,
                        backgroundRequestRootCallId);
                    ProfiledMethodCall originalMethodCall = step.Frame.MethodCall;
                    ProfiledMethodCall newCall = new()
                    {
                        Arguments = originalMethodCall.Arguments,
                        Duration = originalMethodCall.Duration,
                        DurationExcludingChildren = originalMethodCall.DurationExcludingChildren,
                        ErrorCount = originalMethodCall.ErrorCount,
                        FunctionId = originalMethodCall.FunctionId,
                        InstanceCount = originalMethodCall.InstanceCount,
                        InstanceId = originalMethodCall.InstanceId,
                        IsTail = originalMethodCall.IsTail,
                        MaxDuration = originalMethodCall.MaxDuration,
                        MinDuration = originalMethodCall.MinDuration,
                        ParentId = parentId,
                        ProcessingDuration = originalMethodCall.ProcessingDuration,
                        ReturnValue = originalMethodCall.ReturnValue,
                        Source = originalMethodCall.Source,
                        Tags = originalMethodCall.Tags,
                        Timestamp = originalMethodCall.Timestamp
                    };

                    // The request root is stretched to the latest completion marker. Completion
                    // can be observed on another thread after the start call's own recorded
                    // duration has ended. A completion earlier than the start is ignored, so the
                    // duration never shrinks or goes negative.
                    if (step.Frame.Action == FrameAction.AutomaticRequestStarted &&
                        automaticRequestCompletedTimestamp >= newCall.Timestamp)
                    {
                        newCall.Duration = Math.Max(
                            newCall.Duration, automaticRequestCompletedTimestamp - newCall.Timestamp);
                    }

                    // ReSharper disable once RedundantAssignment
                    bool exteriorCall = true;
                    // The call is always added to the trace and mapping, even when it will be
                    // hidden later. Descendants resolve their parent through callMapping, and
                    // TruncateExecutionStageTails and ProcessStateMachineEntry look up hidden
                    // calls by ID and ordinal.
                    trace.Add(newCall);
                    callMapping.Add(step.Frame.CallKey, newCall);
                    outputCallOrdinalMap.Add(newCall.Id, r);
                    GetOrAddChildren(parentRelationshipMap, parentId).Add(newCall);

                    if (step.Frame.Action == FrameAction.AutomaticRequestStarted)
                    {
                        // From here on, steps with no mapped ancestor attach to the request root
                        // instead of the previous step. This only applies to steps later in the
                        // sequence.
                        backgroundRequestRootCallId = newCall.Id;
                    }

                    switch (step.Frame.Action)
                    {
                        case FrameAction.StateMachineEntry:
                            // This runs after newCall is added and mapped, because
                            // ProcessStateMachineEntry looks up newCall's parent by ordinal
                            // through outputCallOrdinalMap.
                            ProcessStateMachineEntry(step.Frame.StateMachine, trace, newCall, flow.Sequence,
                                callMapping, outputCallOrdinalMap, parentRelationshipMap, ref nextInjectedFunctionId);

                            // Framework state machines are implementation details, so they are removed from the output
                            if (IsSystemStateMachine(step.Frame.StateMachine.Name))
                            {
                                exteriorCall = false;
                            }

                            break;
                        case FrameAction.StateMachineExecutionStage:
                        case FrameAction.StateMachineExecutedToCompletion:
                            // Re-parent execution stages under the call of their state machine entry point
                            long entryPointCallKey =
                                step.Frame.ExecutionStage?.StateMachine?.EntryPoint.CallKey ?? -1L;
                            // The entry point's call key is -1 when the stage or its state machine
                            // is null. No call has that key, so the stage keeps its resolved
                            // parent.
                            if (callMapping.TryGetValue(entryPointCallKey, out ProfiledCall stateMachineEntryCall))
                            {
                                // The parent's children list must exist here, because
                                // GetOrAddChildren created it above for newCall's current
                                // ParentId.
                                parentRelationshipMap[newCall.ParentId].Remove(newCall);
                                newCall.ParentId = stateMachineEntryCall.Id;
                                GetOrAddChildren(parentRelationshipMap, newCall.ParentId).Add(newCall);
                            }

                            exteriorCall = false;
                            break;
                        case FrameAction.PushContinuation:
                        case FrameAction.PopContinuation:
                        case FrameAction.TaskWrapper:
                        case FrameAction.RunTaskWrapper:
                        case FrameAction.CompletesTask:
                        case FrameAction.AwaitingTaskCompletion:
                        case FrameAction.ExecuteTaskFromThreadPool:
                        case FrameAction.EnqueueTaskToThreadPool:
                        case FrameAction.TaskContinuationScheduled:
                        case FrameAction.CallbackExecution:
                        case FrameAction.ExecutionContextIdentified:
                        case FrameAction.AsyncCallbackScheduled:
                        case FrameAction.AsyncCallbackContinuationAdded:
                        case FrameAction.MultiAwaitCallbackScheduled:
                        case FrameAction.SetTaskResult:
                        case FrameAction.ExecuteStageFromThreadPool:
                        case FrameAction.GetAwaiter:
                        case FrameAction.GetMultiAwaiter:
                        case FrameAction.StateMachineBox:
                        case FrameAction.IOCallbackScheduled:
                        case FrameAction.IOCallbackCompleted:
                        case FrameAction.TimerDelay:
                        case FrameAction.TimerCallbackCompletesTask:
                        case FrameAction.AsyncContinuationContinueWith:
                        case FrameAction.CompletesConcurrentTask:
                        case FrameAction.ConcurrentTaskCallback:
                        case FrameAction.BackgroundActivity:
                        case FrameAction.McpRequestStarted:
                        case FrameAction.McpRequestCompleted:
                        case FrameAction.McpToolCompleted:

                            // Ignore any ignorable methods so we don't pollute the UI.
                            exteriorCall = false;
                            break;
                        case FrameAction.BlockingOnTaskCompletion:
                            // Blocking shorter than 5 ms is hidden without a synthetic call, so
                            // small waits do not clutter the timeline.
                            if (newCall.Duration >= GetMinimumAwaiterTime(bundle.PrimaryTrace.Frequency))
                            {
                                // We insert any significant blocking time as its own special call for clarity, which appears at the
                                // start of whatever parent call is active at that time, but is entirely contained in the time we
                                // call Task::Wait* methods.
                                ProfiledMethodInfo syntheticMethodInfo = new()
                                {
                                    FunctionId = ++nextInjectedFunctionId,
                                    ClassName = string.Empty,
                                    MethodName = "Blocking on async completion"
                                };

                                trace.Add(syntheticMethodInfo);

                                ProfiledMethodCall blockingTaskCompletionCall = new()
                                {
                                    Timestamp = newCall.Timestamp,
                                    Duration = newCall.Duration,
                                    FunctionId = syntheticMethodInfo.FunctionId,
                                    Source = MethodCallSource.System,
                                    ParentId = newCall.ParentId
                                };

                                // The synthetic call copies newCall's timestamp, duration and
                                // parent. It replaces newCall on screen once newCall is removed as
                                // a hidden frame.
                                trace.InsertAfter(blockingTaskCompletionCall, newCall);
                                GetOrAddChildren(parentRelationshipMap, newCall.ParentId).Add(blockingTaskCompletionCall);

                                // The preceding sibling must now be shortened so it doesn't overlap our newly injected call.
                                ProfiledCallChildren siblings = parentRelationshipMap[newCall.ParentId];
                                int newCallIndex = siblings.IndexOf(newCall);
                                // An index of zero means no earlier sibling. An index of -1 cannot
                                // happen, because newCall was added to this same parent list
                                // above.
                                if (newCallIndex > 0)
                                {
                                    // The preceding sibling is clipped to end where the blocking
                                    // starts. A sibling that started after newCall would get a
                                    // negative duration, so this relies on siblings being in
                                    // timestamp order.
                                    siblings[newCallIndex - 1].Duration =
                                        newCall.Timestamp - siblings[newCallIndex - 1].Timestamp;
                                }

                                // Since this thread explicitly goes to sleep after this point we want to hide the short-lived micro sleep frames we might otherwise see.
                                // Back-to-back micro-sleep frames are ignored until we hit something that isn't a micro sleep call.
                                long microsleepThreshold =
                                    TimeUtils.ConvertToTicks(MicroSleepThresholdInMicros, trace.Frequency);

                                // This is a forward scan of later steps. Only a contiguous run of
                                // Thread.Sleep code-execution frames, each no longer than 1.5 ms,
                                // is marked Ignore. Marking a frame Ignore changes how the main
                                // loop handles it when it reaches that step.
                                for (int s = r + 1; s < flow.Sequence.Count; s++)
                                {
                                    ParsedFrame followingFlowFrame = flow.Sequence[s].Frame;

                                    if (followingFlowFrame.Action != FrameAction.CodeExecution ||
                                        !IsMethod(followingFlowFrame.MethodInfo, "System.Threading.Thread", "Sleep") ||
                                        followingFlowFrame.Call.Duration > microsleepThreshold)
                                    {
                                        break;
                                    }

                                    followingFlowFrame.Action = FrameAction.Ignore;
                                }
                            }

                            exteriorCall = false;
                            break;
                        case FrameAction.ThreadEntry:
                        case FrameAction.ThreadExit:
                            exteriorCall = false;
                            break;
                        case FrameAction.EntryPoint:
                        case FrameAction.ExitPoint:
                        case FrameAction.CodeExecution:

                            // Our code execution frames stay in the call list
                            break;
                        case FrameAction.Ignore:
                            exteriorCall = false;
                            break;
                        case FrameAction.McpToolStarted:
                        case FrameAction.AutomaticRequestStarted:
                        case FrameAction.AutomaticRequestCompleted:

                            // These stay in the call list
                            break;
                        default:
                            throw new NotImplementedException($"Action {step.Frame.Action} is not implemented");
                    }

                    if (!exteriorCall)
                    {
                        calls.Add(newCall);
                    }

                    break;
                case ProfiledCallType.Query:
                    // The casts assume the frame's Call object matches its CallType. A mismatch
                    // throws InvalidCastException.
                    ProfiledQueryCall query = (ProfiledQueryCall)step.Frame.Call;
                    ProfiledQueryInfo queryInfo = FindQueryInfo(step.Frame.OwningTrace, query.QueryId);

                    if (queryInfo == null)
                    {
                        throw new InvalidExceptionFlowException(
                            $"Query metadata {query.QueryId} was not found in its owning trace");
                    }

                    // Deduplicate query metadata so each distinct query is stored once and linked to by its calls.
                    if (!queryInfoMapping.TryGetValue(queryInfo, out int queryId))
                    {
                        ProfiledQueryInfo newQueryInfo = new()
                        {
                            Provider = queryInfo.Provider,
                            Host = queryInfo.Host,
                            Database = queryInfo.Database,
                            CommandText = queryInfo.CommandText,
                            WildcardedCommandText = queryInfo.WildcardedCommandText
                        };

                        trace.Add(newQueryInfo);
                        // The QueryId is read after trace.Add, which assigns the new identifier.
                        // The original QueryId belongs to the owning trace and is not reused.
                        queryId = newQueryInfo.QueryId;

                        queryInfoMapping.Add(queryInfo, queryId);
                    }

                    ProfiledQueryCall newQueryCall = new()
                    {
                        QueryId = queryId,
                        ParentId = ResolveParentId(flow.Sequence, r, step.Frame, callMapping,
                            backgroundRequestRootCallId),
                        Timestamp = query.Timestamp,
                        Duration = query.Duration,
                        DurationExcludingChildren = query.DurationExcludingChildren,
                        Tags = query.Tags
                    };

                    trace.Add(newQueryCall);
                    callMapping.Add(step.Frame.CallKey, newQueryCall);
                    outputCallOrdinalMap.Add(newQueryCall.Id, r);
                    GetOrAddChildren(parentRelationshipMap, newQueryCall.ParentId).Add(newQueryCall);

                    break;
                case ProfiledCallType.External:
                    ProfiledExternalCall external = (ProfiledExternalCall)step.Frame.Call;
                    ProfiledExternalCallInfo externalCallInfo =
                        FindExternalCallInfo(step.Frame.OwningTrace, external.CallId);

                    if (externalCallInfo == null)
                    {
                        throw new InvalidExceptionFlowException(
                            $"External-call metadata {external.CallId} was not found in its owning trace");
                    }

                    // This is the same one-time metadata storage as for queries, keyed on the
                    // source external-call info.
                    if (!externalCallInfoMapping.TryGetValue(externalCallInfo, out int externalCallId))
                    {
                        ProfiledExternalCallInfo newExternalCallInfo = new()
                        {
                            HttpVerb = externalCallInfo.HttpVerb,
                            StatusCode = externalCallInfo.StatusCode,
                            Url = externalCallInfo.Url,
                            WildcardedUrl = externalCallInfo.WildcardedUrl
                        };

                        trace.Add(newExternalCallInfo);
                        externalCallId = newExternalCallInfo.CallId;

                        externalCallInfoMapping.Add(externalCallInfo, externalCallId);
                    }

                    ProfiledExternalCall newExternalCall = new()
                    {
                        CallId = externalCallId,
                        ParentId = ResolveParentId(flow.Sequence, r, step.Frame, callMapping,
                            backgroundRequestRootCallId),
                        Timestamp = external.Timestamp,
                        Duration = external.Duration,
                        DurationExcludingChildren = external.DurationExcludingChildren,
                        Tags = external.Tags
                    };

                    trace.Add(newExternalCall);
                    callMapping.Add(step.Frame.CallKey, newExternalCall);
                    outputCallOrdinalMap.Add(newExternalCall.Id, r);
                    GetOrAddChildren(parentRelationshipMap, newExternalCall.ParentId).Add(newExternalCall);

                    break;
                default:
                    throw new NotSupportedException($"Call type {step.Frame.CallType} is not supported");
            }
        }

        // Removal runs only after every step has been added, because ResolveParentId looks up
        // ancestors in callMapping, and those ancestors may be these hidden calls. Each hidden
        // call's children move up to its parent, so a chain of hidden calls collapses one level at
        // a time in insertion order.
        for (int x = 0; x < calls.Count; x++)
        {
            var call = calls[x];

            // Remove ourselves as a child from our parent, if we have any
            parentRelationshipMap[call.ParentId].Remove(call);

            // Re-parent any children we have, and then remove ourselves from the call set
            if (parentRelationshipMap.HasChildren(call.Id))
            {
                ref ProfiledCallChildren children = ref parentRelationshipMap[call.Id];

                // The children list is read while other calls are added to the parent's list. This
                // is safe only while call.ParentId differs from call.Id, so the list being walked
                // is never the one being grown.
                for (int y = 0; y < children.Count; y++)
                {
                    ProfiledCall child = children[y];
                    child.ParentId = call.ParentId;

                    // Add this child to the new parent
                    GetOrAddChildren(parentRelationshipMap, call.ParentId).Add(child);
                }
            }

            // Remove us from the call list as we're no longer a bundle output call
            trace.Remove(call);
        }

        // Hidden calls must be compacted out before the analysis passes below iterate over
        // trace.Calls.
        trace.CompactDeferredCallUpdates();

        // At this point there are still call types we haven't analyzed for logical flow purposes
        DetectImplicitAwaiters(trace, parentRelationshipMap, ref nextInjectedFunctionId);
        UpdateSystemFrames(trace, flow, outputCallOrdinalMap, parentRelationshipMap);
        TruncateExecutionStageTails(trace, flow.Sequence, callMapping, outputCallOrdinalMap, parentRelationshipMap);

        // The index rebuilds deferred earlier are applied here. Trace.Calls must be consistent
        // before the root stretch below.
        trace.EndDeferredCallIndexUpdates();

        if (trace.Calls.Count > 0)
        {
            // The root call is stretched to end with the latest ending call in the trace.
            long maximumEndTimestamp = long.MinValue;
            foreach (ProfiledCall call in trace.Calls)
            {
                // The end is the maximum of Timestamp + Duration over every remaining call,
                // including synthetic ones. For example, a root at 0 and a child ending at 1200
                // give the root a duration of 1200.
                maximumEndTimestamp = Math.Max(maximumEndTimestamp, call.Timestamp + call.Duration);
            }

            trace.EntryPoint.Duration = maximumEndTimestamp - trace.EntryPoint.Timestamp;
            // The trace duration always equals the stretched entry point duration.
            trace.Duration = trace.EntryPoint.Duration;
        }

        return new ExecutionFlowBundleWriterResult(bundle, callMapping);
    }

    /// <summary>
    ///     Resolves the output parent call for a flow step.
    /// </summary>
    /// <param name="sequence">The logical execution flow sequence.</param>
    /// <param name="ordinal">The zero-based ordinal of the resolved step.</param>
    /// <param name="frame">The parsed frame being resolved.</param>
    /// <param name="mapping">The source call key to output call mapping.</param>
    /// <param name="automaticRequestRootCallId">The root call identifier of an automatic request, or zero.</param>
    /// <returns>The output parent call identifier, or zero for the root.</returns>
    private static int ResolveParentId(IReadOnlyList<ExecutionFlowStep> sequence, int ordinal, ParsedFrame frame,
        ExecutionFlowCallMapping mapping, int automaticRequestRootCallId)
    {
        // This walks the source ancestry for the nearest ancestor that produced an output call,
        // skipping ancestors that were never mapped.
        for (ParsedFrame parent = frame.Parent; parent != null; parent = parent.Parent)
        {
            if (mapping.TryGetValue(parent.CallKey, out ProfiledCall output))
            {
                return output.Id;
            }
        }

        // Inside an automatic request, orphans attach to the request root rather than the
        // preceding step.
        if (automaticRequestRootCallId > 0)
        {
            return automaticRequestRootCallId;
        }

        // The first step with no mapped ancestor becomes a root with parent 0.
        if (ordinal == 0)
        {
            return 0;
        }

        ExecutionFlowStep previousStep = sequence[ordinal - 1];

        // Task enqueueing can be handled a lot more cleanly by showing it as the successor to whatever enqueued it,
        // and then collapsing it.
        if (previousStep.Frame.Action == FrameAction.EnqueueTaskToThreadPool && ordinal > 1)
        {
            previousStep = sequence[ordinal - 2];
        }

        if (!mapping.TryGetValue(previousStep.Frame.CallKey, out ProfiledCall previous))
        {
            // An unmapped previous step, such as an Exception frame, falls back to ID 1, which is
            // assumed to be the first output call.
            return 1;
        }

        return previous.Id;
    }

    /// <summary>
    ///     Finds the parsed query metadata in the owning trace.
    /// </summary>
    /// <param name="trace">The owning trace.</param>
    /// <param name="queryId">The query metadata identifier.</param>
    /// <returns>The parsed query metadata, or <see langword="null" /> when no matching record is present.</returns>
    private static ProfiledQueryInfo FindQueryInfo(ITraceDetails trace, int queryId)
    {
        for (int i = 0; i < trace.Queries.Count; i++)
        {
            if (trace.Queries[i].QueryId == queryId)
            {
                return trace.Queries[i];
            }
        }

        return null;
    }

    /// <summary>
    ///     Finds the parsed external-call metadata in the owning trace.
    /// </summary>
    /// <param name="trace">The owning trace.</param>
    /// <param name="callId">The external-call metadata identifier.</param>
    /// <returns>The parsed external-call metadata, or <see langword="null" /> when no matching record is present.</returns>
    private static ProfiledExternalCallInfo FindExternalCallInfo(ITraceDetails trace, int callId)
    {
        for (int i = 0; i < trace.ExternalCalls.Count; i++)
        {
            if (trace.ExternalCalls[i].CallId == callId)
            {
                return trace.ExternalCalls[i];
            }
        }

        return null;
    }

    /// <summary>
    ///     Detects the implicit awaiters.
    /// </summary>
    /// <param name="trace">The trace.</param>
    /// <param name="parentRelationshipMap">The parent relationship map.</param>
    /// <param name="nextInjectedFunctionId">The next injected function identifier.</param>
    internal void DetectImplicitAwaiters(TraceDetails trace, ParentRelationshipMap parentRelationshipMap,
        ref int nextInjectedFunctionId)
    {
        // Copy calls to a ranged array for frame analysis
        int callCount = trace.Calls.Count;
        // A rented array is used because the loop removes and inserts calls in trace.Calls. The
        // snapshot keeps the iteration stable. The array may be longer than callCount, so only the
        // span is walked. It is cleared on return so the pool holds no call references.
        ProfiledCall[] rentedCalls = ArrayPool<ProfiledCall>.Shared.Rent(callCount);
        trace.Calls.CopyTo(rentedCalls, 0);

        try
        {
            Span<ProfiledCall> analysisRange = rentedCalls.AsSpan(0, callCount);
            for (int i = 0; i < analysisRange.Length; i++)
            {
                ProfiledCall call = analysisRange[i];

                if (call.Removed || call is not ProfiledMethodCall methodCall)
                {
                    continue;
                }

                var methodInfo = trace.FindMethodInfo(methodCall.FunctionId);

                // Root-level sleeps, with ParentId 0, are skipped because they have no sibling
                // list to inspect.
                if (IsMethod(methodInfo, "System.Threading.Thread", "Sleep") && call.ParentId != 0)
                {
                    ref ProfiledCallChildren siblings = ref parentRelationshipMap[call.ParentId];
                    int ourIndex = siblings.IndexOf(call);

                    // Skip when there is no preceding method call
                    if (ourIndex <= 0 || siblings[ourIndex - 1] is not ProfiledMethodCall)
                    {
                        continue;
                    }

                    ProfiledMethodCall previous = siblings[ourIndex - 1] as ProfiledMethodCall;
                    var previousMethodInfo = trace.FindMethodInfo(previous.FunctionId);

                    // An awaited async operation usually ends with a microsleep call as an
                    // artifact of how the TPL is implemented.
                    long remoteBlockingThreshold =
                        TimeUtils.ConvertToTicks(MicroSleepThresholdInMicros, trace.Frequency);

                    // A sleep is treated as an async completion artifact only if it directly
                    // follows a profiler-sourced async state machine and lasts at most 1.5 ms.
                    if (previous.Source != MethodCallSource.Profiler ||
                        !IsAsyncStateMachine(previousMethodInfo) ||
                        call.Duration > remoteBlockingThreshold)
                    {
                        continue;
                    }

                    ProfiledCall lastSleepCall = call;
                    int lastSleepOrdinal = ourIndex;
                    // This extends over a run of consecutive Thread.Sleep siblings.
                    // lastSleepOrdinal ends at the index of the last one in the run.
                    for (int j = ourIndex; j < siblings.Count - 1; j++)
                    {
                        if (siblings[j + 1] is not ProfiledMethodCall nextCall ||
                            trace.FindMethodInfo(nextCall.FunctionId).FullName != "System.Threading.Thread::Sleep")
                        {
                            break;
                        }

                        lastSleepCall = siblings[j + 1];
                        lastSleepOrdinal++;
                    }

                    long blockingWindowStart = previous.Timestamp;
                    // The window runs from the async call's start to the furthest end reached by
                    // either it or the last sleep, children included, through recursive
                    // GetMaxEndTimestamp.
                    long blockingWindowEnd = Math.Max(GetMaxEndTimestamp(previous, trace, parentRelationshipMap),
                        GetMaxEndTimestamp(lastSleepCall, trace, parentRelationshipMap));
                    if (FramesOverlap(blockingWindowStart, blockingWindowEnd, methodCall))
                    {
                        // We're a completion for the previous async function call, remove the sleep calls.
                        for (int j = ourIndex; j <= lastSleepOrdinal; lastSleepOrdinal--)
                        {
                            // The bound is rechecked because removals shrink the siblings list
                            // while the loop runs.
                            if (j >= siblings.Count)
                            {
                                break;
                            }

                            // Re-parent all our children to the previous async call, effectively moving them up the stack
                            if (parentRelationshipMap.HasChildren(siblings[j].Id))
                            {
                                ref ProfiledCallChildren children = ref parentRelationshipMap[siblings[j].Id];
                                var childrenToMove = children.Count;
                                ProfiledCall[] rentedChildren =
                                    ArrayPool<ProfiledCall>.Shared.Rent(childrenToMove);
                                // Children are copied before moving, because removing each child
                                // from its current parent mutates the list being read.
                                children.CopyTo(rentedChildren);
                                try
                                {
                                    for (var y = 0; y < childrenToMove; y++)
                                    {
                                        ProfiledCall child = rentedChildren[y];
                                        parentRelationshipMap[child.ParentId].Remove(child);
                                        child.ParentId = previous.Id;
                                        GetOrAddChildren(parentRelationshipMap, child.ParentId).Add(child);
                                    }
                                }
                                finally
                                {
                                    Array.Clear(rentedChildren, 0, childrenToMove);
                                    ArrayPool<ProfiledCall>.Shared.Return(rentedChildren);
                                }
                            }


                            // siblings[j] is read after removals earlier in this loop. Each
                            // removal shifts later entries down, so the next sleep in the run
                            // always sits at the same index.
                            ProfiledCall removalCandidate = siblings[j];

                            parentRelationshipMap[removalCandidate.ParentId].Remove(removalCandidate);
                            trace.Remove(removalCandidate);
                        }

                        // Inject a synthetic call for significant amounts of await, giving us insight into how long we spent waiting on other (non-CPU) stuff
                        long tailBlockingMicros = blockingWindowEnd - call.Timestamp;
                        long minimumAwaiterTimeInTicks = GetMinimumAwaiterTime(trace.Frequency);
                        if (tailBlockingMicros >= minimumAwaiterTimeInTicks)
                        {
                            ProfiledMethodInfo newMethodCall = new()
                            {
                                FunctionId = ++nextInjectedFunctionId,
                                ClassName = string.Empty,
                                MethodName = "Waiting on async completion"
                            };

                            trace.Add(newMethodCall);

                            ProfiledMethodCall blockingTaskCompletionCall = new()
                            {
                                Timestamp = call.Timestamp,
                                Duration = tailBlockingMicros,
                                FunctionId = newMethodCall.FunctionId,
                                Source = MethodCallSource.System,
                                ParentId = previous.ParentId
                            };

                            trace.InsertAfter(blockingTaskCompletionCall, previous);

                            GetOrAddChildren(parentRelationshipMap, previous.ParentId)
                                .Add(blockingTaskCompletionCall);
                        }

                        // The async call is clipped to end where the first sleep began, so it does
                        // not overlap the synthetic wait call.
                        previous.Duration = call.Timestamp - previous.Timestamp;
                    }
                }
            }
        }
        finally
        {
            Array.Clear(rentedCalls, 0, callCount);
            ArrayPool<ProfiledCall>.Shared.Return(rentedCalls);
        }
    }

    /// <summary>
    ///     Updates the system frames.
    /// </summary>
    /// <param name="trace">The trace.</param>
    /// <param name="flow">The flow to extract data from.</param>
    /// <param name="outputCallOrdinalMap">The call map associating the output call identifier to sequence mapping ordinal</param>
    /// <param name="parentRelationshipMap">The parent relationship map.</param>
    internal void UpdateSystemFrames(TraceDetails trace, LogicalExecutionFlow flow,
        Dictionary<int, int> outputCallOrdinalMap, ParentRelationshipMap parentRelationshipMap)
    {
        // An empty trace returns early, before renting, so the max timestamp is never left at
        // long.MinValue.
        int callCount = trace.Calls.Count;
        if (callCount == 0)
        {
            return;
        }

        ProfiledCall[] rentedCalls = ArrayPool<ProfiledCall>.Shared.Rent(callCount);
        trace.Calls.CopyTo(rentedCalls, 0);

        try
        {
            // This is the furthest end of any call. It caps Task.Delay durations below.
            long latestTimestampInTrace = long.MinValue;
            for (var i = 0; i < callCount; i++)
            {
                latestTimestampInTrace = Math.Max(latestTimestampInTrace,
                    rentedCalls[i].Timestamp + rentedCalls[i].Duration);
            }

            long microSleepThresholdInTicks =
                TimeUtils.ConvertToTicks(MicroSleepThresholdInMicros, trace.Frequency);
            for (var i = 0; i < callCount; i++)
            {
                ProfiledCall call = rentedCalls[i];

                if (call.Removed)
                {
                    continue;
                }

                // Remap children of sleep calls to their parent, and discard any sleep that is < 1500us as they were only
                // introduced to continue the path between threads.
                if (call is ProfiledMethodCall methodCall)
                {
                    ProfiledMethodInfo methodInfo = trace.FindMethodInfo(methodCall.FunctionId);

                    if (IsMethod(methodInfo, "System.Threading.Thread", "Sleep"))
                    {
                        if (parentRelationshipMap.HasChildren(call.Id))
                        {
                            ref ProfiledCallChildren unmappedChildren =
                                ref parentRelationshipMap[call.Id];
                            int unmapChildrenCount = unmappedChildren.Count;
                            ProfiledCall[] rentedUnmappedChildren =
                                ArrayPool<ProfiledCall>.Shared.Rent(unmapChildrenCount);
                            unmappedChildren.CopyTo(rentedUnmappedChildren);

                            try
                            {
                                for (var j = 0; j < unmapChildrenCount; j++)
                                {
                                    ProfiledCall unmapCall = rentedUnmappedChildren[j];

                                    parentRelationshipMap[unmapCall.ParentId].Remove(unmapCall);
                                    unmapCall.ParentId = call.ParentId;

                                    GetOrAddChildren(parentRelationshipMap, unmapCall.ParentId).Add(unmapCall);
                                }
                            }
                            finally
                            {
                                Array.Clear(rentedUnmappedChildren, 0, unmapChildrenCount);
                                ArrayPool<ProfiledCall>.Shared.Return(rentedUnmappedChildren);
                            }
                        }

                        // Children were re-parented first, so removing a short sleep does not
                        // orphan its children. Sleeps of 1.5 ms or more stay visible.
                        if (call.Duration < microSleepThresholdInTicks)
                        {
                            parentRelationshipMap[call.ParentId].Remove(call);
                            trace.Remove(call);
                        }
                    }

                    // We can only reasonably determine the actual yielding duration for Task.Delay calls
                    if (IsMethod(methodInfo, "System.Threading.Tasks.Task", "Delay"))
                    {
                        long delayDurationMicros = call.Duration;
                        if (methodCall.Arguments != null && methodCall.Arguments.Count > 0)
                        {
                            // For Task.Delay, the first argument is the delay length in milliseconds
                            delayDurationMicros = TimeUtils.ConvertToTicks(
                                Convert.ToInt64(methodCall.Arguments[0].GetValue(0)) * 1000L, trace.Frequency);
                        }

                        // When the completion of the delayed task was observed, use
                        // exactly how long the delay lasted instead
                        ExecutionFlowStep step = null;
                        if (outputCallOrdinalMap.TryGetValue(call.Id, out int sequenceOrdinal))
                        {
                            step = flow.Sequence[sequenceOrdinal];
                        }

                        if (step != null && step.Frame.TaskInstanceId > 0)
                        {
                            if (flow.CompletionTimestamps.TryGetValue(step.Frame.TaskInstanceId,
                                    out ParsedFrame completionFrame))
                            {
                                // The observed completion of the task instance replaces the
                                // argument-based estimate.
                                delayDurationMicros = completionFrame.Call.Timestamp - call.Timestamp;
                            }
                        }

                        // Cap our call to the latest end of the entire trace to avoid artifacts like
                        // what happens when using Task.Delay(TimeSpan.MaxValue)
                        if (call.Timestamp + delayDurationMicros > latestTimestampInTrace)
                        {
                            delayDurationMicros = latestTimestampInTrace - call.Timestamp;
                        }

                        call.Duration = delayDurationMicros;
                    }

                    if (IsAsyncStateMachine(methodInfo))
                    {
                        // If some implicit awaiters have been injected we want their timespan to be reflected in the parent as well
                        if (parentRelationshipMap.HasChildren(call.Id))
                        {
                            ref ProfiledCallChildren children = ref parentRelationshipMap[call.Id];

                            for (var y = 0; y < children.Count; y++)
                            {
                                // Injected awaiters are found by System source plus the " on async
                                // completion" name suffix. This covers both the Blocking and
                                // Waiting names used by the synthetic method infos.
                                if (children[y] is not ProfiledMethodCall injected ||
                                    injected.Source != MethodCallSource.System ||
                                    !trace.FindMethodInfo(injected.FunctionId).MethodName
                                        .EndsWith(" on async completion"))
                                {
                                    continue;
                                }

                                // This is an injected implicit awaiter.
                                // Seek across our later peers to find any that overlap our time range, and split
                                // the awaiter so the pieces before them can be moved to the end of the tail
                                List<ProfiledMethodCall> correctionTargets = new();
                                for (int j = y + 1; j < children.Count; j++)
                                {
                                    // Each later sibling that overlaps the awaiter produces a
                                    // clone covering the part before that sibling. The awaiter
                                    // itself is then moved to start after the sibling ends.
                                    if (FramesOverlap(children[y], children[j]))
                                    {
                                        // Clone it ahead now, since we'll be modifying the source data as we go
                                        correctionTargets.Insert(0, new ProfiledMethodCall
                                        {
                                            Timestamp = injected.Timestamp,
                                            Duration = children[j].Timestamp - injected.Timestamp,
                                            FunctionId = injected.FunctionId,
                                            Source = MethodCallSource.System,
                                            ParentId = injected.ParentId
                                        });

                                        // Move our start past the end of the overlapping peer.
                                        long endTimestamp = children[j].Timestamp +
                                                            children[j].Duration;

                                        // If the overlapping peer ends past the awaiter's end,
                                        // Duration goes negative. It is then removed below,
                                        // because it falls under the minimum.
                                        injected.Duration -= endTimestamp - injected.Timestamp;
                                        injected.Timestamp = endTimestamp;
                                    }
                                }

                                long minimumAwaiterTime = GetMinimumAwaiterTime(trace.Frequency);
                                // The last child is captured before the loop, so every clone is
                                // inserted after the same anchor.
                                ProfiledCall addTarget = children[children.Count - 1];

                                for (var cti = 0; cti < correctionTargets.Count; cti++)
                                {
                                    ProfiledMethodCall correctionTarget = correctionTargets[cti];
                                    if (correctionTarget.Duration >= minimumAwaiterTime)
                                    {
                                        // Put these cloned calls at the end of the execution flow
                                        GetOrAddChildren(parentRelationshipMap, addTarget.ParentId)
                                            .Add(correctionTarget);
                                        trace.InsertAfter(correctionTarget, addTarget);
                                    }
                                }

                                // If our call has lost significant execution time, we need to remove it too
                                if (injected.Duration < minimumAwaiterTime)
                                {
                                    parentRelationshipMap[injected.ParentId].Remove(injected);
                                    trace.Remove(injected);
                                }
                            }
                        }
                    }
                }
            }
        }
        finally
        {
            Array.Clear(rentedCalls, 0, callCount);
            ArrayPool<ProfiledCall>.Shared.Return(rentedCalls);
        }
    }

    /// <summary>
    ///     Truncates the execution-stage tails.
    /// </summary>
    /// <param name="trace">The trace.</param>
    /// <param name="solution">The solution.</param>
    /// <param name="mapping">The mapping.</param>
    /// <param name="outputCallOrdinalMap">The call map associating the output call identifier to sequence mapping ordinal</param>
    /// <param name="parentRelationshipMap">The parent relationship map.</param>
    internal void TruncateExecutionStageTails(TraceDetails trace, List<ExecutionFlowStep> solution,
        ExecutionFlowCallMapping mapping, Dictionary<int, int> outputCallOrdinalMap,
        ParentRelationshipMap parentRelationshipMap)
    {
        foreach (var step in solution)
        {
            if (step.Frame.Action != FrameAction.StateMachineEntry)
            {
                continue;
            }

            // Every StateMachineEntry step was mapped in WriteBundle, so this lookup expects the
            // key to be present.
            ProfiledCall owningCall = mapping[step.Frame.CallKey];

            // The name builds the "+<Name>" token. It matches MoveNext methods on nested classes
            // named after the state machine method.
            string stateMachineName = step.Frame.MethodInfo.MethodName.Replace(":[AsyncStateMachine]", string.Empty);
            const string generatedMethodSyntaxToken = "+<@M@>";
            string generatedMethodSyntaxSubstringToken =
                generatedMethodSyntaxToken.Replace("@M@", stateMachineName);
            List<ProfiledMethodCall> moveNextCalls = new();

            if (parentRelationshipMap.HasChildren(owningCall.Id))
            {
                ref ProfiledCallChildren children = ref parentRelationshipMap[owningCall.Id];

                for (var i = 0; i < children.Count; i++)
                {
                    if (children[i] is not ProfiledMethodCall methodCall)
                    {
                        continue;
                    }

                    var methodInfo = trace.FindMethodInfo(methodCall.FunctionId);

                    if (methodInfo.MethodName == "MoveNext" &&
                        methodInfo.ClassName.Contains(generatedMethodSyntaxSubstringToken))
                    {
                        moveNextCalls.Add(methodCall);
                    }
                }
            }

            // At least two MoveNext calls are needed to form a gap between an earlier and a later
            // stage.
            if (moveNextCalls.Count < 2)
            {
                continue;
            }

            for (var i = 1; i < moveNextCalls.Count; i++)
            {
                int priorOrdinal = outputCallOrdinalMap[moveNextCalls[i - 1].Id];
                int subsequentOrdinal = outputCallOrdinalMap[moveNextCalls[i].Id];

                ExecutionFlowStep priorStep = solution[priorOrdinal];
                ExecutionFlowStep subsequentStep = solution[subsequentOrdinal];

                // Intermediary frames between the two MoveNext anchor points are shortened until they collide with
                // the subsequent step, so they show a contiguous timeline bar until preempted by the subsequent
                // state machine frame.
                int outerLowerBound = -1;

                // Establish the lower bound of the method calls we are willing to truncate.
                for (int j = priorOrdinal; j < subsequentOrdinal; j++)
                {
                    if (IsExecutionStageIntermediary(solution[j].Frame))
                    {
                        outerLowerBound = j;
                        break;
                    }
                }

                // Walk back from the subsequent step down to the lower bound
                for (var j = subsequentOrdinal - 1; j > outerLowerBound; j--)
                {
                    ExecutionFlowStep candidate = solution[j];

                    if (!IsExecutionStageIntermediary(candidate.Frame))
                    {
                        continue;
                    }

                    if (candidate.Frame.Action == FrameAction.StateMachineEntry)
                    {
                        // Odds are we can see an interleaved state machine entry for a different chain of await on this thread we should respect
                        break;
                    }

                    // Boundary, we cannot interleave onto siblings of the subsequentStep
                    if (!candidate.Frame.ExecutionPathContains(subsequentStep.Frame))
                    {
                        break;
                    }

                    ProfiledCall eligibleCall = mapping[candidate.Frame.CallKey];
                    // Only calls that start before the next MoveNext and run past its start are
                    // clipped to end exactly at it. For example, a call at 100 with duration 50
                    // and a MoveNext at 120 becomes duration 20.
                    if (eligibleCall.Timestamp < moveNextCalls[i].Timestamp &&
                        eligibleCall.Timestamp + eligibleCall.Duration >
                        moveNextCalls[i].Timestamp)
                    {
                        eligibleCall.Duration = moveNextCalls[i].Timestamp - eligibleCall.Timestamp;
                    }
                }
            }
        }
    }

    /// <summary>
    ///     Indicates whether frame is execution stage intermediary.
    /// </summary>
    /// <param name="frame">The frame.</param>
    /// <returns>true if the frame is an execution stage intermediary.</returns>
    private static bool IsExecutionStageIntermediary(ParsedFrame frame)
    {
        // && binds tighter than ||. This matches a MoveNext code-execution frame, or any state
        // machine entry.
        return frame.Action == FrameAction.CodeExecution && frame.MethodInfo.MethodName == "MoveNext" ||
               frame.Action == FrameAction.StateMachineEntry;
    }

    /// <summary>
    ///     Processes the state machine entry.
    /// </summary>
    /// <param name="stateMachine">The state machine.</param>
    /// <param name="trace">The trace.</param>
    /// <param name="stateMachineCall">The state machine call.</param>
    /// <param name="stepsToDate">The steps to date.</param>
    /// <param name="mapping">The mapping.</param>
    /// <param name="outputCallOrdinalMap">The call map associating the output call identifier to sequence mapping ordinal</param>
    /// <param name="parentRelationshipMap">The parent relationship map.</param>
    /// <param name="nextInjectedFunctionId">The next injected function identifier.</param>
    /// <exception cref="System.NotSupportedException">State machine has no end marker</exception>
    internal void ProcessStateMachineEntry(AsyncStateMachineInfo stateMachine, TraceDetails trace,
        ProfiledMethodCall stateMachineCall, List<ExecutionFlowStep> stepsToDate, ExecutionFlowCallMapping mapping,
        Dictionary<int, int> outputCallOrdinalMap, ParentRelationshipMap parentRelationshipMap,
        ref int nextInjectedFunctionId)
    {
        // EndedAt 0 means no end was recorded. The latest-ending stage is used as the end point
        // instead. Setting EndPoint is assumed to update EndedAt, which the check below reads.
        if (stateMachine.EndedAt == 0)
        {
            if (stateMachine.ExecutionStages.Count == 0)
            {
                throw new NotSupportedException("State machine has no end marker");
            }

            // When the async state machine does not end in the replay trace, the execution stage
            // that ends latest is used as its end point.
            AsyncStateMachineExecutionStage finest = stateMachine.ExecutionStages[0];
            // Ties keep the earlier stage, because the comparison is strictly greater.
            for (int i = 1; i < stateMachine.ExecutionStages.Count; i++)
            {
                if (stateMachine.ExecutionStages[i].EndedAt > finest.EndedAt)
                {
                    finest = stateMachine.ExecutionStages[i];
                }
            }

            stateMachine.EndPoint = finest.OwningFrame;
        }

        // The execution stage may continue _after_ the current call main thread tied to this entrypoint.
        // This is a very common artifact of async/await; there is a microgap in execution where the thread frees, and is resumed on the threadpool
        if (stateMachineCall.Timestamp + stateMachineCall.Duration < stateMachine.EndedAt &&
            !IsSystemStateMachine(stateMachine.Name))
        {
            // Before we inject our implicit awaiter call, we need to go up the stack past any framework state machines
            int searchParentID = stateMachineCall.ParentId;
            // The parent is expected to exist. A root state machine call with ParentId 0 would
            // make GetCallById and the ordinal lookup fail.
            ProfiledCall searchParentCall = trace.GetCallById(searchParentID);
            bool searchCompleted = false;

            // Loop upwards through state machines
            while (!searchCompleted)
            {
                // The parent must already be in outputCallOrdinalMap. This holds because parents
                // are emitted before their children in sequence order.
                var ordinal = outputCallOrdinalMap[searchParentCall.Id];
                var eligibleCandidate = stepsToDate[ordinal];

                if (eligibleCandidate.Frame.Action == FrameAction.StateMachineEntry &&
                    IsSystemStateMachine(eligibleCandidate.Frame.StateMachine.Name))
                {
                    searchParentID = searchParentCall.ParentId;
                    searchParentCall = trace.GetCallById(searchParentID);
                }
                else
                {
                    searchCompleted = true;
                }
            }

            // The value is in ticks despite the name. It is the gap between the non-framework
            // ancestor's end and the state machine's end.
            long missingExecutionMillis =
                stateMachine.EndedAt - (searchParentCall.Timestamp + searchParentCall.Duration);

            // Only care about a significant amount of async missing
            if (missingExecutionMillis >= GetMinimumAwaiterTime(trace.Frequency))
            {
                ProfiledMethodInfo newMethodCall = new()
                {
                    FunctionId = ++nextInjectedFunctionId,
                    ClassName = string.Empty,
                    MethodName = "Waiting on async completion"
                };

                trace.Add(newMethodCall);

                ProfiledMethodCall blockingTaskCompletionCall = new()
                {
                    Timestamp = searchParentCall.Timestamp + searchParentCall.Duration,
                    Duration = missingExecutionMillis,
                    FunctionId = newMethodCall.FunctionId,
                    Source = MethodCallSource.System,
                    ParentId = searchParentCall.ParentId
                };

                trace.InsertAfter(blockingTaskCompletionCall, searchParentCall);

                GetOrAddChildren(parentRelationshipMap, searchParentCall.ParentId)
                    .Add(blockingTaskCompletionCall);
            }
        }
    }

    /// <summary>
    ///     Whether the calls have timestamps that overlap.
    /// </summary>
    /// <param name="a">The call to test.</param>
    /// <param name="b">The call to test.</param>
    /// <returns>true if the calls overlap.</returns>
    internal bool FramesOverlap(ProfiledCall a, ProfiledCall b)
    {
        // a---a
        //         b---b
        // false

        //         a---a
        // b---b
        // false

        //   a-----a
        // b---b
        // true

        long aEnd = a.Timestamp + a.Duration;
        long bEnd = b.Timestamp + b.Duration;

        // The comparison is inclusive. Calls that only touch end-to-start, such as one ending at
        // 10 and another starting at 10, count as overlapping.
        return a.Timestamp <= bEnd && b.Timestamp <= aEnd;
    }

    /// <summary>
    ///     Whether the candidate call block overlaps a given range
    /// </summary>
    /// <param name="startA">The start of the range.</param>
    /// <param name="endA">The end of the range.</param>
    /// <param name="b">The call to test.</param>
    /// <returns>true if the call overlaps the range.</returns>
    internal bool FramesOverlap(long startA, long endA, ProfiledCall b)
    {
        long bEnd = b.Timestamp + b.Duration;
        return startA <= bEnd && b.Timestamp <= endA;
    }

    /// <summary>
    ///     Gets the rightmost end timestamp.
    /// </summary>
    /// <param name="call">The call to get the end timestamp for.</param>
    /// <param name="trace">The call trace.</param>
    /// <param name="parentRelationshipMap">The relative parsed calls.</param>
    /// <returns>An int64.</returns>
    internal long GetMaxEndTimestamp(ProfiledCall call, TraceDetails trace,
        ParentRelationshipMap parentRelationshipMap)
    {
        long maxTimestamp = call.Timestamp + call.Duration;

        if (!parentRelationshipMap.HasChildren(call.Id))
        {
            return maxTimestamp;
        }

        ref ProfiledCallChildren children = ref parentRelationshipMap[call.Id];
        for (int i = 0; i < children.Count; i++)
        {
            ProfiledCall child = children[i];
            // This recurses over the whole subtree. It terminates only while parent links contain
            // no cycle.
            maxTimestamp = Math.Max(maxTimestamp, GetMaxEndTimestamp(child, trace, parentRelationshipMap));
        }

        return maxTimestamp;
    }

    /// <summary>
    ///     Gets the minimum awaiter time.
    /// </summary>
    /// <param name="frequency">The frequency.</param>
    /// <returns>An int64.</returns>
    internal long GetMinimumAwaiterTime(long frequency)
    {
        if (frequency <= 0)
        {
            frequency = TimeUtils.GetFrequency();
        }

        // Ticks in 5 ms, matching MinimumAwaiterTimeInMillis: one second of ticks divided by 200.
        // At a frequency of 10,000,000 ticks per second this gives 50,000 ticks. A frequency of
        // zero or less falls back to TimeUtils.GetFrequency() so the threshold is never zero.
        return frequency / 200;
    }
    

    /// <summary>
    ///     Gets or add a list of child profiled calls under the supplied parent.
    /// </summary>
    /// <remarks>
    ///     This is used to manage available adjacency metadata in the <see cref="TraceDetails" /> instance.
    /// </remarks>
    /// <param name="parentRelationshipMap">The relationship map to search for children.</param>
    /// <param name="parentId">The parent call ID.</param>
    /// <returns></returns>
    private static ref ProfiledCallChildren GetOrAddChildren(ParentRelationshipMap parentRelationshipMap,
        int parentId)
    {
        return ref parentRelationshipMap[parentId];
    }

    /// <summary>
    ///     Determines whether the specified method is matches the supplied arguments.
    /// </summary>
    /// <param name="methodInfo">The method information.</param>
    /// <param name="className">Name of the class.</param>
    /// <param name="methodName">Name of the method.</param>
    /// <returns>
    ///     <c>true</c> if it matches, otherwise <c>false</c>.
    /// </returns>
    private static bool IsMethod(ProfiledMethodInfo methodInfo, string className, string methodName)
    {
        // This needs an exact ordinal match of class and method name. Sleep or Delay overloads in
        // other classes or with generic suffixes are not matched.
        return methodInfo.ClassName == className && methodInfo.MethodName == methodName;
    }

    /// <summary>
    ///     Determines whether the specified method info is an async state machine.
    /// </summary>
    /// <param name="methodInfo">The method information.</param>
    /// <returns>true if this is an async state machine, or false if it is not an async state machine</returns>
    private static bool IsAsyncStateMachine(ProfiledMethodInfo methodInfo)
    {
        return methodInfo.MethodName.EndsWith(":[AsyncStateMachine]", StringComparison.Ordinal);
    }

    /// <summary>
    ///     Determines whether a state machine name represents .NET's own generated coordinator classes.
    /// </summary>
    /// <param name="stateMachineName">Generated state machine name.</param>
    /// <returns><see langword="true"/> when the state machine is a framework implementation detail.</returns>
    private static bool IsSystemStateMachine(string stateMachineName)
    {
        foreach (string systemStateMachineNamespace in SystemStateMachineNamespaces)
        {
            // The prefixes include their trailing dot, so a name like "SystemX..." is not treated
            // as framework code.
            if (stateMachineName.StartsWith(systemStateMachineNamespace, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }
}
