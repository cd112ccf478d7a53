/*
 * Correlates parsed trace fragments into logical execution flows, per process. Add parses a bundle
 * and files each fragment's background and ignored task ids under its process. It then reports an
 * inlined fragment as a flow at once, opens a new flow from an entrypoint fragment, or parks the
 * fragment as pending. AttemptSolveOfCurrentFlows later gives each open flow and its compatible
 * pending fragments to the solver, or builds the sequence itself for automatic requests. All
 * shared collections are guarded by _lock, but parsing, solving and event handlers run outside it,
 * so each flow is checked again for membership once the lock is taken back.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class AsyncCorrelationManager : IAsyncCorrelationManager
{
    /// <summary>
    /// Only the top bit is set; an operation id with this bit set is never treated as a
    /// startup-hook request origin.
    /// </summary>
    private const ulong BackgroundOperationIdMask = 0x8000000000000000UL;

    private readonly ICorrelationFragmentParser _parser;
    /// <summary>
    /// Background activity task ids seen so far in each process; every parked fragment is told to
    /// ignore all of them as they stand at the moment it is parked.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _backgroundActivityTaskIdsByProcessId =
        new Dictionary<long, HashSet<long>>();
    /// <summary>
    /// Pending fragments grouped by process, mirroring Fragments; an entry is removed once it is
    /// empty and is recreated by EnsureProcessState.
    /// </summary>
    private readonly Dictionary<long, List<CorrelationFragment>> _fragmentsByProcessId =
        new Dictionary<long, List<CorrelationFragment>>();
    /// <summary>
    /// Ignored task ids per process; the solver only ever receives copies of these sets.
    /// </summary>
    private readonly Dictionary<long, HashSet<long>> _ignoredTaskIdsByProcessId =
        new Dictionary<long, HashSet<long>>();
    /// <summary>
    /// Processes where a startup-hook request origin has been seen; from then on, their fragments
    /// that have no operation id and no MCP correlation ids are dropped.
    /// </summary>
    private readonly HashSet<long> _startupHookProcessIds = new HashSet<long>();
    /// <summary>
    /// Largest Fragments.Count recorded after an Add that parked a fragment; if the counts are 3,
    /// then 5, then 2, it stays 5.
    /// </summary>
    private int _pendingFragmentHighWatermark;

    public event EventHandler<LogicalExecutionFlow> OnFlowCreated;
    public event EventHandler<LogicalExecutionFlow> OnFlowCompleted;
    public event EventHandler<LogicalExecutionFlow> OnReportableFlowCompleted;
    public event EventHandler<CorrelationFragment> OnParsingCompleted;
    public event EventHandler<CallTreeParsingException> OnParsingRejected;
    public event EventHandler<long> OnParsingStatisticsReported;

    public AsyncCorrelationManager()
        : this(new CorrelationFragmentParser(), new ExecutionFlowSolver())
    { }

    public AsyncCorrelationManager(ICorrelationFragmentParser parser, IExecutionFlowSolver solver)
    {
        CurrentExecutionFlows = new List<LogicalExecutionFlow>();
        Fragments = new List<CorrelationFragment>();

        _parser = parser;

        Solver = solver;
    }

    /// <summary>
    /// Guards Fragments, CurrentExecutionFlows, the per-process maps and the watermark; the
    /// snapshot methods return copies taken while holding it.
    /// </summary>
    private readonly object _lock = new();

    public List<LogicalExecutionFlow> CurrentExecutionFlows { get; }
    public List<CorrelationFragment> Fragments { get; }

    public IReadOnlyList<LogicalExecutionFlow> GetCurrentExecutionFlowsSnapshot()
    {
        lock (_lock)
        {
            return new List<LogicalExecutionFlow>(CurrentExecutionFlows);
        }
    }

    public IReadOnlyList<CorrelationFragment> GetFragmentsSnapshot()
    {
        lock (_lock)
        {
            return new List<CorrelationFragment>(Fragments);
        }
    }

    public ICorrelationExplainer Explainer { get; set; }
    public IExecutionFlowSolver Solver { get; }
    public int PendingFragmentCount
    {
        get
        {
            lock (_lock)
            {
                return Fragments.Count;
            }
        }
    }

    public int PendingFragmentHighWatermark
    {
        get
        {
            lock (_lock)
            {
                return _pendingFragmentHighWatermark;
            }
        }
    }

    public long FragmentsEvictedDueToCapacity => 0;

    public void Add(DetailsBundle bundle)
    {
        Add(bundle, true);
    }

    /// <summary>
    /// Returns false only when the parser rejects the bundle, after OnParsingRejected has been
    /// raised. Any other parse failure is wrapped in AsyncCorrelationException, and
    /// ThreadAbortException is rethrown unwrapped. When attemptSolving is false no solver runs, so
    /// fragments and flows only build up until AttemptSolveOfCurrentFlows is called.
    /// </summary>
    public bool Add(DetailsBundle bundle, bool attemptSolving)
    {
        CorrelationFragmentCollection fragments = null;
        bool addedPendingFragment = false, addedPendingFlow = false;

        try
        {
            fragments = _parser.Parse(bundle);
        }
        catch (CallTreeParsingException exception)
        {
            OnParsingRejected?.Invoke(this, exception);
            return false;
        }
        catch (ThreadAbortException)
        {
            throw;
        }
        catch (Exception exception)
        {
            throw new AsyncCorrelationException("Bundle failed to parse", exception);
        }

        // Scans the whole bundle for startup-hook origins before any fragment is filed, so the
        // discard rule already covers fragments that come before the origin in the same bundle.
        lock (_lock)
        {
            foreach (var parsedFragment in fragments.Fragments)
            {
                if (IsStartupHookRequestOrigin(parsedFragment))
                {
                    EnableStartupHookCorrelationNoLock(parsedFragment.ProcessId);
                }
            }
        }

        foreach (var fragment in fragments.Fragments)
        {
            // Raised for every parsed fragment, including the ones discarded just below.
            OnParsingCompleted?.Invoke(this, fragment);

            var automaticRequestInvocation = false;
            var inlinedDetected = fragment.Inlined;
            var containsEntrypoint = fragment.ContainsEntrypoint;
            lock (_lock)
            {
                var startupHookActive = _startupHookProcessIds.Contains(fragment.ProcessId);
                if (ShouldDiscardFragment(fragment, startupHookActive))
                {
                    continue;
                }

                EnsureProcessState(fragment.ProcessId);
                // A fragment that has an operation id but no automatic request start belongs to a
                // request started elsewhere. For example, operation id 42 without the start flag
                // is parked as pending even if it is inlined or holds an entrypoint, and it never
                // opens its own flow.
                automaticRequestInvocation = fragment.OperationId != 0 &&
                                             !fragment.ContainsAutomaticRequestStart;
                inlinedDetected = fragment.Inlined && !automaticRequestInvocation;

                var backgroundTaskIds = _backgroundActivityTaskIdsByProcessId[fragment.ProcessId];
                foreach (var backgroundTaskId in fragment.BackgroundActivityTasks)
                {
                    backgroundTaskIds.Add(backgroundTaskId);
                }

                var ignoredTaskIds = _ignoredTaskIdsByProcessId[fragment.ProcessId];
                for (var i = 0; i < fragment.IgnoredTaskIds.Count; i++)
                {
                    ignoredTaskIds.Add(fragment.IgnoredTaskIds[i]);
                }

                // Parked fragments are those that neither form an inlined flow nor start a flow,
                // plus automatic request invocations; each one is told to ignore every background
                // task id known for its process so far.
                if ((!inlinedDetected && !containsEntrypoint) || automaticRequestInvocation)
                {
                    foreach (var backgroundTaskId in backgroundTaskIds)
                    {
                        fragment.IgnoreBackgroundTask(backgroundTaskId);
                    }

                    _fragmentsByProcessId[fragment.ProcessId].Add(fragment);
                    Fragments.Add(fragment);
                    addedPendingFragment = true;
                }
            }

            // An inlined fragment is a complete flow on its own: it is created and reported
            // without ever entering CurrentExecutionFlows.
            if (inlinedDetected)
            {
                try
                {
                    var flow = new LogicalExecutionFlow(fragment);
                    OnFlowCreated?.Invoke(this, flow);
                    ReportCompleted(flow);
                    continue;
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw new AsyncCorrelationException("Failed to create inlined execution flow", exception);
                }
            }

            // An entrypoint opens a new flow. Unless it starts an automatic request, the solver
            // first tries it with an empty fragment list, and if that fails the flow stays open in
            // CurrentExecutionFlows.
            if (containsEntrypoint && !automaticRequestInvocation)
            {
                try
                {
                    var newFlow = new LogicalExecutionFlow(fragment);
                    OnFlowCreated?.Invoke(this, newFlow);

                    ExecutionFlowSolverResult result = null;
                    if (attemptSolving && !fragment.ContainsAutomaticRequestStart)
                    {
                        result = Solver.Solve(fragment, new List<CorrelationFragment>(), GetIgnoredTaskIds(fragment.ProcessId), Explainer);
                        if (!result.Solved)
                        {
                            newFlow.RecordFailedSolveAttempt(((FailedExecutionFlowSolverResult) result).UsedFragments);
                        }
                    }
                    if (result != null && result.Solved)
                    {
                        newFlow.Complete(result.Flow);
                        ReportCompleted(newFlow);
                    }
                    else
                    {
                        lock (_lock)
                        {
                            // Flow_OnCompleted removes the flow from the open list and reports it
                            // when the flow raises OnCompleted.
                            newFlow.OnCompleted += Flow_OnCompleted;
                            CurrentExecutionFlows.Add(newFlow);
                            addedPendingFlow = true;
                        }
                    }
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    throw new AsyncCorrelationException("Failed to create new execution flow", exception);
                }
            }
        }

        // Solving runs only after the whole bundle has been filed, so fragments from this bundle
        // can join flows opened by the same bundle.
        if (addedPendingFragment || addedPendingFlow)
        {
            if (attemptSolving)
            {
                AttemptSolveOfCurrentFlows();
            }

            if (addedPendingFragment)
            {
                RecordPendingFragmentHighWatermark();
            }
        }

        return true;
    }

    /// <summary>
    /// Works on a copy of the open flows taken under the lock, and skips any flow removed in the
    /// meantime by Remove, Cleanup or an earlier completion. Exceptions raised while completing a
    /// flow are collected and that flow and its winning fragments are dropped. After the loop, a
    /// single failure is rethrown as it is, and several failures are thrown together as one
    /// AggregateException.
    /// </summary>
    public void AttemptSolveOfCurrentFlows()
    {
        List<LogicalExecutionFlow> executionFlows = null;
        List<Exception> solveFailures = null;

        lock (_lock)
        {
            executionFlows = new List<LogicalExecutionFlow>(CurrentExecutionFlows);
        }

        foreach (var executionFlow in executionFlows)
        {
            List<CorrelationFragment> remainingFragments;
            HashSet<long> ignoredTaskIds;
            lock (_lock)
            {
                if (!CurrentExecutionFlows.Contains(executionFlow))
                {
                    continue;
                }

                var originSequenceNo = executionFlow.Origin.SequenceNo;
                List<CorrelationFragment> processFragments;
                // Candidates are this process's pending fragments at or after the origin's
                // sequence number, as judged by TraceSequence.IsAtOrAfter, whose operation ids are
                // compatible with the origin.
                if (_fragmentsByProcessId.TryGetValue(executionFlow.ProcessId, out processFragments))
                {
                    remainingFragments = new List<CorrelationFragment>(processFragments.Count);
                    for (var i = 0; i < processFragments.Count; i++)
                    {
                        if (TraceSequence.IsAtOrAfter(processFragments[i].SequenceNo, originSequenceNo) &&
                            IsOperationCompatible(executionFlow.Origin, processFragments[i]))
                        {
                            remainingFragments.Add(processFragments[i]);
                        }
                    }
                }
                else
                {
                    remainingFragments = new List<CorrelationFragment>();
                }
                // A copy, so the solver can use it outside the lock.
                ignoredTaskIds = GetIgnoredTaskIdsNoLock(executionFlow.ProcessId);
            }

            // Automatic request flows skip the solver and are completed from their start and
            // completion timestamps.
            if (executionFlow.Origin.ContainsAutomaticRequestStart)
            {
                if (!TryCompleteAutomaticRequestFlow(executionFlow, remainingFragments))
                {
                    executionFlow.RecordFailedSolveAttempt(remainingFragments);
                }

                continue;
            }

            var result = Solver.Solve(executionFlow.Origin, remainingFragments, ignoredTaskIds, Explainer);
            if (result.Solved)
            {
                var winningFragments = ((SuccessfulExecutionFlowSolverResult) result).Fragments;
                try
                {
                    lock (_lock)
                    {
                        // The flow may have left the open list while the solver ran without the
                        // lock; in that case its winning fragments stay pending.
                        if (!CurrentExecutionFlows.Contains(executionFlow))
                        {
                            continue;
                        }
                    }

                    for (var i = 0; i < winningFragments.Count; i++)
                    {
                        executionFlow.Combine(winningFragments[i]);
                    }

                    lock (_lock)
                    {
                        for (var i = 0; i < winningFragments.Count; i++)
                        {
                            RemovePendingFragmentNoLock(winningFragments[i]);
                        }
                    }

                    executionFlow.SolveAttempts++;
                    executionFlow.Complete(result.Flow);
                }
                catch (ThreadAbortException)
                {
                    throw;
                }
                catch (Exception exception)
                {
                    // On failure, the flow and the fragments it won are discarded, not kept for
                    // another attempt.
                    lock (_lock)
                    {
                        CurrentExecutionFlows.Remove(executionFlow);
                        for (var i = 0; i < winningFragments.Count; i++)
                        {
                            RemovePendingFragmentNoLock(winningFragments[i]);
                        }
                    }

                    (solveFailures ??= new List<Exception>()).Add(new AsyncCorrelationException("Failed to complete execution flow " + executionFlow.Id, exception));
                }
            }
            else
            {
                executionFlow.RecordFailedSolveAttempt(((FailedExecutionFlowSolverResult) result).UsedFragments);
            }
        }

        if (solveFailures == null)
        {
            return;
        }

        if (solveFailures.Count == 1)
        {
            throw solveFailures[0];
        }

        throw new AggregateException("Multiple execution flows failed during async correlation", solveFailures);
    }

    public void Remove(LogicalExecutionFlow flow)
    {
        lock (_lock)
        {
            CurrentExecutionFlows.Remove(flow);
        }
    }

    public void Remove(CorrelationFragment fragment)
    {
        if (fragment == null)
        {
            return;
        }

        lock (_lock)
        {
            RemovePendingFragmentNoLock(fragment);
        }
    }

    /// <summary>
    /// OnFlowCompleted fires for every completed flow; OnReportableFlowCompleted fires only when
    /// the flow's Sequence is non-null and non-empty.
    /// </summary>
    private void ReportCompleted(LogicalExecutionFlow flow)
    {
        OnFlowCompleted?.Invoke(this, flow);

        if (flow.Sequence is { Count: > 0 })
        {
            OnReportableFlowCompleted?.Invoke(this, flow);
        }
    }

    private void Flow_OnCompleted(object sender, EventArgs args)
    {
        LogicalExecutionFlow flow = (LogicalExecutionFlow) sender;

        lock (_lock)
        {
            CurrentExecutionFlows.Remove(flow);
        }

        ReportCompleted(flow);
    }

    /// <summary>
    /// Removes all state for the process: its pending fragments from both lists, its open flows,
    /// its task id sets and its startup-hook flag.
    /// </summary>
    public void Cleanup(int processId)
    {
        lock (_lock)
        {
            List<CorrelationFragment> processFragments;
            if (_fragmentsByProcessId.TryGetValue(processId, out processFragments))
            {
                foreach (var fragment in processFragments)
                {
                    Fragments.Remove(fragment);
                }

                _fragmentsByProcessId.Remove(processId);
            }

            CurrentExecutionFlows.RemoveAll(flow => flow.ProcessId == processId);
            _backgroundActivityTaskIdsByProcessId.Remove(processId);
            _ignoredTaskIdsByProcessId.Remove(processId);
            _startupHookProcessIds.Remove(processId);
        }
    }

    private void RecordPendingFragmentHighWatermark()
    {
        lock (_lock)
        {
            _pendingFragmentHighWatermark = Math.Max(_pendingFragmentHighWatermark, Fragments.Count);
        }
    }

    /// <summary>
    /// The caller must hold _lock. Removing an empty per-process list is harmless, because
    /// EnsureProcessState recreates it and readers use TryGetValue.
    /// </summary>
    private void RemovePendingFragmentNoLock(CorrelationFragment fragment)
    {
        Fragments.Remove(fragment);

        List<CorrelationFragment> processFragments;
        if (!_fragmentsByProcessId.TryGetValue(fragment.ProcessId, out processFragments))
        {
            return;
        }

        processFragments.Remove(fragment);
        if (processFragments.Count == 0)
        {
            _fragmentsByProcessId.Remove(fragment.ProcessId);
        }
    }

    private HashSet<long> GetIgnoredTaskIds(long processId)
    {
        lock (_lock)
        {
            return GetIgnoredTaskIdsNoLock(processId);
        }
    }

    /// <summary>
    /// Returns a copy of the set, or a new empty set for a process with no entry.
    /// </summary>
    private HashSet<long> GetIgnoredTaskIdsNoLock(long processId)
    {
        HashSet<long> ignoredTaskIds;
        if (!_ignoredTaskIdsByProcessId.TryGetValue(processId, out ignoredTaskIds))
        {
            return new HashSet<long>();
        }

        return new HashSet<long>(ignoredTaskIds);
    }

    /// <summary>
    /// Creates the three per-process entries that Add then reads by indexer, without TryGetValue.
    /// </summary>
    private void EnsureProcessState(long processId)
    {
        if (!_backgroundActivityTaskIdsByProcessId.ContainsKey(processId))
        {
            _backgroundActivityTaskIdsByProcessId.Add(processId, new HashSet<long>());
        }

        if (!_fragmentsByProcessId.ContainsKey(processId))
        {
            _fragmentsByProcessId.Add(processId, new List<CorrelationFragment>());
        }

        if (!_ignoredTaskIdsByProcessId.ContainsKey(processId))
        {
            _ignoredTaskIdsByProcessId.Add(processId, new HashSet<long>());
        }
    }

    /// <summary>
    /// A startup-hook origin starts an automatic request and has a non-zero operation id with no
    /// conflict and with the BackgroundOperationIdMask bit clear.
    /// </summary>
    private static bool IsStartupHookRequestOrigin(CorrelationFragment fragment)
    {
        return fragment != null &&
               fragment.ContainsAutomaticRequestStart &&
               fragment.OperationId != 0 &&
               !fragment.OperationIdConflict &&
               (fragment.OperationId & BackgroundOperationIdMask) == 0;
    }

    /// <summary>
    /// Fragments with an operation id conflict are always dropped. Once the startup hook is active
    /// for the process, fragments with operation id 0 and no MCP correlation ids are dropped too.
    /// </summary>
    private static bool ShouldDiscardFragment(CorrelationFragment fragment, bool startupHookActive)
    {
        if (fragment.OperationIdConflict)
        {
            return true;
        }

        return startupHookActive &&
               fragment.OperationId == 0 &&
               fragment.McpCorrelationIds.Count == 0;
    }

    /// <summary>
    /// The caller must hold _lock. The purge runs only the first time a process is enabled, because
    /// HashSet.Add returns false for a repeat. It removes open flows whose origin the active rule
    /// would discard, and pending fragments the rule would discard.
    /// </summary>
    private void EnableStartupHookCorrelationNoLock(long processId)
    {
        if (!_startupHookProcessIds.Add(processId))
        {
            return;
        }

        CurrentExecutionFlows.RemoveAll(flow => flow.ProcessId == processId &&
                                                   ShouldDiscardFragment(flow.Origin, true));

        List<CorrelationFragment> processFragments;
        if (!_fragmentsByProcessId.TryGetValue(processId, out processFragments))
        {
            return;
        }

        // Walks backwards so that RemoveAt does not shift the indexes still to be visited.
        for (var i = processFragments.Count - 1; i >= 0; i--)
        {
            var fragment = processFragments[i];
            if (ShouldDiscardFragment(fragment, true))
            {
                processFragments.RemoveAt(i);
                Fragments.Remove(fragment);
            }
        }

        if (processFragments.Count == 0)
        {
            _fragmentsByProcessId.Remove(processId);
        }
    }

    /// <summary>
    /// Worked cases: origin 0 accepts only candidate 0; origin 5 accepts 5 and rejects 7. Origin 5
    /// with candidate 0 matches only when each side has exactly one MCP correlation id and the two
    /// share it. A conflict on either side always rejects.
    /// </summary>
    private static bool IsOperationCompatible(CorrelationFragment origin, CorrelationFragment candidate)
    {
        if (origin.OperationIdConflict || candidate.OperationIdConflict)
        {
            return false;
        }

        if (origin.OperationId == 0)
        {
            return candidate.OperationId == 0;
        }

        if (candidate.OperationId == origin.OperationId)
        {
            return true;
        }

        if (candidate.OperationId != 0)
        {
            return false;
        }

        return origin.McpCorrelationIds.Count == 1 &&
               candidate.McpCorrelationIds.Count == 1 &&
               origin.McpCorrelationIds.Overlaps(candidate.McpCorrelationIds);
    }

    /// <summary>
    /// Picks the earliest completion for the origin's operation that is not before the request
    /// start, and counts the origin itself as the first candidate if it holds a completion. It then
    /// gathers same-operation fragments that are not starts, have an execution path, and whose
    /// first frame is not after the completion. For example, with a start at 100 and completions at
    /// 180 and 150, it uses 150, and a fragment first seen at 160 stays pending.
    /// </summary>
    private bool TryCompleteAutomaticRequestFlow(LogicalExecutionFlow flow, List<CorrelationFragment> relevantFragments)
    {
        CorrelationFragment completionFragment = flow.Origin.ContainsAutomaticRequestCompletion
            ? flow.Origin
            : null;

        for (var i = 0; i < relevantFragments.Count; i++)
        {
            var fragment = relevantFragments[i];
            if (!fragment.ContainsAutomaticRequestCompletion ||
                fragment.OperationId != flow.Origin.OperationId ||
                fragment.AutomaticRequestCompletedAt < flow.Origin.AutomaticRequestStartedAt)
            {
                continue;
            }

            if (completionFragment == null ||
                fragment.AutomaticRequestCompletedAt < completionFragment.AutomaticRequestCompletedAt)
            {
                completionFragment = fragment;
            }
        }

        // Returns false when no completion exists, when no frames fall in range, or when the flow
        // has closed.
        if (completionFragment == null)
        {
            return false;
        }

        var completionTimestamp = completionFragment.AutomaticRequestCompletedAt;
        var cascadeFragments = new List<CorrelationFragment>(relevantFragments.Count);
        for (var i = 0; i < relevantFragments.Count; i++)
        {
            var fragment = relevantFragments[i];
            if (fragment.OperationId != flow.Origin.OperationId ||
                fragment.OperationIdConflict ||
                fragment.ContainsAutomaticRequestStart ||
                fragment.ExecutionPath.Length == 0 ||
                fragment.ExecutionPath[0].Timestamp > completionTimestamp)
            {
                continue;
            }

            cascadeFragments.Add(fragment);
        }

        var sequence = BuildAutomaticRequestSequence(
            flow.Origin,
            cascadeFragments,
            flow.Origin.AutomaticRequestStartedAt,
            completionTimestamp);

        if (sequence.Count == 0)
        {
            return false;
        }

        for (var i = 0; i < cascadeFragments.Count; i++)
        {
            // Fragments are combined into the flow before the lock is taken; only the open-list
            // check and the removal from the pending lists happen under the lock.
            flow.Combine(cascadeFragments[i]);
        }

        lock (_lock)
        {
            if (!CurrentExecutionFlows.Contains(flow))
            {
                return false;
            }

            for (var i = 0; i < cascadeFragments.Count; i++)
            {
                RemovePendingFragmentNoLock(cascadeFragments[i]);
            }
        }

        flow.SolveAttempts++;
        flow.Complete(sequence);
        return true;
    }

    /// <summary>
    /// The origin is ordinal 0 and cascade fragments are numbered from 1. List.Sort is not stable,
    /// so ties on timestamp fall back to the fragment ordinal and then to the path index, which
    /// fully fixes the order. At equal timestamps the origin's frames come first, and each fragment
    /// keeps its own path order.
    /// </summary>
    private static List<ExecutionFlowStep> BuildAutomaticRequestSequence(CorrelationFragment origin,
        List<CorrelationFragment> fragments,
        long requestStartedAt,
        long completionTimestamp)
    {
        var frames = new List<(ParsedFrame Frame, int FragmentOrdinal, int FrameIndex)>();
        AddAutomaticRequestFrames(frames, origin, 0, requestStartedAt, completionTimestamp);
        for (var i = 0; i < fragments.Count; i++)
        {
            AddAutomaticRequestFrames(frames, fragments[i], i + 1, requestStartedAt, completionTimestamp);
        }

        frames.Sort((left, right) =>
        {
            var timestampComparison = left.Frame.Timestamp.CompareTo(right.Frame.Timestamp);
            if (timestampComparison != 0)
            {
                return timestampComparison;
            }

            var fragmentComparison = left.FragmentOrdinal.CompareTo(right.FragmentOrdinal);
            return fragmentComparison != 0 ? fragmentComparison : left.FrameIndex.CompareTo(right.FrameIndex);
        });

        var sequence = new List<ExecutionFlowStep>(frames.Count);
        for (var i = 0; i < frames.Count; i++)
        {
            sequence.Add(new ExecutionFlowStep(frames[i].Frame));
        }

        return sequence;
    }

    private static void AddAutomaticRequestFrames(
        List<(ParsedFrame Frame, int FragmentOrdinal, int FrameIndex)> frames,
        CorrelationFragment fragment,
        int fragmentOrdinal,
        long requestStartedAt,
        long completionTimestamp)
    {
        for (var i = 0; i < fragment.ExecutionPath.Length; i++)
        {
            var frame = fragment.ExecutionPath[i];
            // Keeps frames in the inclusive range from request start to completion; with a start
            // of 100 and a completion of 150, frames at 100 and 150 stay and a frame at 151 is
            // dropped.
            if (frame.Timestamp < requestStartedAt || frame.Timestamp > completionTimestamp)
            {
                continue;
            }

            frames.Add((frame, fragmentOrdinal, i));
        }
    }
}
