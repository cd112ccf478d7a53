/*
 * Builds one execution flow out of CorrelationFragment objects. The constructor's fragment and
 * each later Combine call become either the single origin or a branch. Each call also links async
 * execution stages and task completion frames between the flow's pending items and the incoming
 * fragment's state machines, and items that find no open machine stay pending for later fragments.
 * Complete stores the steps in timestamp order, marks the flow finished and raises OnCompleted,
 * after which Combine throws. Failed solver attempts are tracked separately under a lock.
 */
using System.Runtime.CompilerServices;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

/// <summary>
/// Represents a single execution path spanning multiple CorrelationFragment fragments, ordered by
/// fragment create time
/// </summary>
public class LogicalExecutionFlow
{
    /// <summary>
    /// Compared with MethodInfo.FullName so that a FinishContinuations frame and a RunContinuations
    /// frame completing the same task count as one completion rather than a conflict.
    /// </summary>
    private const string FinishContinuationsMethod = "System.Threading.Tasks.Task::FinishContinuations";
    private const string RunContinuationsMethod = "System.Threading.Tasks.Task::RunContinuations";
    /// <summary>
    /// Only one origin is allowed: an entrypoint fragment or a non-split inlined fragment sets it,
    /// and a second such fragment makes Combine throw.
    /// </summary>
    private CorrelationFragment? _origin;
    private readonly List<CorrelationFragment> _branches = new();
    /// <summary>
    /// Size of the solver-progress set at its last growth; the set is only ever added to, so a
    /// count above this value means a new fragment was seen.
    /// </summary>
    private int _maximumFailedSolveProgress;
    /// <summary>
    /// Every access in this class to _solverProgressFragments and _maximumFailedSolveProgress takes
    /// this lock.
    /// </summary>
    private readonly object _solverProgressLock = new();
    private readonly HashSet<CorrelationFragment> _solverProgressFragments = new();
    
    public LogicalExecutionFlow(CorrelationFragment firstFragment)
    {
        Id = Guid.NewGuid().ToString("N");
        CreatedAt = firstFragment.CreatedAt;
        LastUpdatedAt = CreatedAt;
        // Capacities come from the first fragment; these collections must exist before Combine
        // below reads and appends to them.
        StateMachines = new List<AsyncStateMachineInfo>(firstFragment.StateMachines.Count);
        ExecutionStages = new List<AsyncStateMachineExecutionStage>(firstFragment.ExecutionStages.Count);
        CompletionTimestamps = new Dictionary<long, ParsedFrame>(firstFragment.CompletionTimestamps.Count);
        Sequence = null;
        ProcessId = firstFragment.Trace.ProcessId;
        Completed = false;
        RuntimeVersion = firstFragment.RuntimeVersion;
        
        // Runs last so that all fields are set. When the first fragment is inlined, Combine
        // completes the flow here, so OnCompleted fires before any handler can be attached.
        Combine(firstFragment);
    }

    public event EventHandler? OnCompleted;

    public string Id { get; }
    public DateTime CreatedAt { get; }
    public DateTime LastUpdatedAt { get; private set; }
    public int ProcessId { get; }
    public bool Completed { get; private set; }
    public Version? RuntimeVersion { get; private set; }
    public int SolveAttempts { get; set; }

    internal void RecordFailedSolveAttempt(IReadOnlyCollection<CorrelationFragment>? usedFragments, DateTime? attemptedAt = null)
    {
        // Counted before the empty check and outside the lock, so every call raises it even when
        // no fragments are supplied.
        SolveAttempts++;
        
        if (usedFragments == null || usedFragments.Count == 0)
        {
            return;
        }
        
        lock (_solverProgressLock)
        {
            foreach (var fragment in usedFragments)
            {
                _solverProgressFragments.Add(fragment);
            }
            
            // Example: attempts using {A,B}, then {A}, then {A,C} give set sizes 2, 2 and 3; only
            // the first and third get past this check and move LastUpdatedAt.
            if (_solverProgressFragments.Count <= _maximumFailedSolveProgress)
            {
                return;
            }

            _maximumFailedSolveProgress = _solverProgressFragments.Count;
            LastUpdatedAt = attemptedAt ?? DateTime.Now;
        }
    }
    
    /// <summary>
    /// Returns a stable copy of the solver progress fragments.
    /// </summary>
    internal IReadOnlyCollection<CorrelationFragment> GetSolverProgressFragmentsSnapshot()
    {
        lock (_solverProgressLock)
        {
            // Copied inside the lock, so the returned array stays fixed while other threads keep
            // recording attempts.
            return _solverProgressFragments.ToArray();
        }
    }

    /// <summary>
    /// O(1) membership check against the internal solver-progress set.
    /// </summary>
    internal bool ContainsSolverProgressFragment(CorrelationFragment fragment)
    {
        lock (_solverProgressLock)
        {
            return _solverProgressFragments.Contains(fragment);
        }
    }

    public CorrelationFragment? Origin => _origin;
    public List<CorrelationFragment> Branches => _branches;
    public List<AsyncStateMachineInfo> StateMachines { get; }
    public List<AsyncStateMachineExecutionStage> ExecutionStages { get; }

    public Dictionary<long, ParsedFrame> CompletionTimestamps { get; }
    public List<ExecutionFlowStep>? Sequence { get; private set; }
    
    public IEnumerable<CorrelationFragment> Fragments
    {
        get
        {
            if (_origin != null)
            {
                yield return _origin;
            }

            foreach (var fragment in _branches)
            {
                yield return fragment;
            }
        }
    }

    /// <summary>
    /// Incorporates the given fragment result into this flow
    /// </summary>
    /// <param name="fragment">The new result to incorporate</param>
    /// <exception cref="InvalidOperationException">Thrown if this flow has already completed or if the given result cannot be incorporated</exception>
    public void Combine(CorrelationFragment fragment)
    {
        if (Completed)
        {
            throw new InvalidOperationException("Trying to apply a result to an already completed flow is not allowed");
        }
        
        if (fragment.Inlined)
        {
            // An inlined fragment that shares the operation id of an origin which started an automatic request
            // is combined like any other fragment
            bool isSplitFragment = _origin != null &&
                                   _origin.ContainsAutomaticRequestStart &&
                                   !_origin.OperationIdConflict &&
                                   fragment.OperationId == _origin.OperationId;
            
            if (!isSplitFragment) // Don't materialize inlined steps as we don't know where to place them
            {
                if (_origin != null)
                {
                    throw new InvalidOperationException("Trying to apply an inlined fragment to a flow with an existing origin is not allowed");
                }

                if (_branches.Count > 0)
                {
                    throw new InvalidOperationException("Trying to apply an inlined fragment to a flow with existing fragments is not allowed");
                }
                
                // A non-split inlined fragment must be the flow's first and only fragment; it
                // becomes the origin, and the flow is completed from its own execution path.
                _origin = fragment;

                var sequence = new List<ExecutionFlowStep>(fragment.ExecutionPath.Length);
                for (var i = 0; i < fragment.ExecutionPath.Length; i++)
                {
                    var frame = fragment.ExecutionPath[i];
                    switch (frame.Action)
                    {
                        case FrameAction.PushContinuation:
                        case FrameAction.AwaitingTaskCompletion:
                        case FrameAction.AsyncCallbackScheduled:
                        case FrameAction.AsyncCallbackContinuationAdded:
                        case FrameAction.TimerDelay:
                        case FrameAction.AsyncContinuationContinueWith:
                            // Besides being left out of the sequence, the frame's Action is
                            // overwritten on the shared frame object, so the fragment's own path
                            // shows Ignore afterwards.
                            frame.Action = FrameAction.Ignore; // Hide almost all remnants of async execution
                            continue;
                    }
                    sequence.Add(new ExecutionFlowStep(frame));
                }
                
                // Returns before the state machine, stage and completion merging, which therefore
                // never runs for a non-split inlined fragment.
                Complete(sequence);
                return;
            }
        }

        if (fragment.ContainsEntrypoint)
        {
            bool isAutomaticRequestStart = fragment.ContainsAutomaticRequestStart;

            // Example: an origin that has the automatic-request flag and a clean OperationId 7,
            // followed by an entrypoint fragment with OperationId 7 and no automatic-request flag,
            // adds that fragment as a branch instead of throwing.
            bool needsNewEntrypoint =
                   _origin != null
                && _origin.ContainsAutomaticRequestStart
                && !_origin.OperationIdConflict
                && fragment.OperationId == _origin.OperationId
                && !isAutomaticRequestStart;

            if (needsNewEntrypoint)
            {
                _branches.Add(fragment);
            }
            else
            {
                if (_origin != null)
                {
                    throw new InvalidOperationException("Multiple entrypoint results where only one is allowed. Existing: " + _origin.Key + ", Combining: " + fragment.Key);
                }

                _origin = fragment;
            }
        }
        else
        {
            // Non-entrypoint fragments always become branches, even while the flow has no origin
            // yet.
            _branches.Add(fragment);
        }

        // First the incoming stages are matched against the flow's machines, then the flow's
        // still-unmatched stages against the incoming machines. Both passes run before AddRange,
        // so no fragment's stages are matched against its own machines here. Matched stages are
        // removed from their lists, so only unmatched ones are appended.
        AssociateExecutionStagesWithMachines(fragment.ExecutionStages, StateMachines);
        AssociateExecutionStagesWithMachines(ExecutionStages, fragment.StateMachines);
        
        // The same two-way pass runs for completion frames; applied entries are removed from their
        // dictionary, including the fragment's own, so the merge below skips them.
        ApplyCompletionTimestampsWithMachines(fragment.CompletionTimestamps, StateMachines);
        ApplyCompletionTimestampsWithMachines(CompletionTimestamps, fragment.StateMachines);
        
        StateMachines.AddRange(fragment.StateMachines);
        ExecutionStages.AddRange(fragment.ExecutionStages);
        
        // Remaining completions are merged by task id. An entry with the same CallKey simply
        // overwrites; a different frame for the same id is either resolved by
        // TrySelectCanonicalTaskCompletion or throws.
        foreach (var kvp in fragment.CompletionTimestamps)
        {
            if (CompletionTimestamps.TryGetValue(kvp.Key, out var existingCompletion) &&
                existingCompletion.CallKey != kvp.Value.CallKey)
            {
                if (TrySelectCanonicalTaskCompletion(existingCompletion, kvp.Value, out var canonicalCompletion))
                {
                    CompletionTimestamps[kvp.Key] = canonicalCompletion;
                    continue;
                }

                throw new InvalidOperationException($"Duplicate completion timestamp for task {kvp.Key}, existing: {existingCompletion}:{existingCompletion.CallKey}, replacement: {kvp.Value}:{kvp.Value.CallKey}");
            }

            CompletionTimestamps[kvp.Key] = kvp.Value;
        }

        LastUpdatedAt = DateTime.Now;
    }

    /// <summary>
    /// Succeeds only when both frames complete the same TaskInstanceId, one from
    /// FinishContinuations and the other from RunContinuations; the RunContinuations frame wins
    /// whichever of the two arrived first. Any other pair returns false, and Combine then throws.
    /// </summary>
    private static bool TrySelectCanonicalTaskCompletion(
        ParsedFrame existingCompletion,
        ParsedFrame replacementCompletion,
        out ParsedFrame canonicalCompletion)
    {
        // Placeholder for the out parameter; the caller reads it only when true is returned.
        canonicalCompletion = null!;

        if (existingCompletion.Action != FrameAction.CompletesTask ||
            replacementCompletion.Action != FrameAction.CompletesTask ||
            existingCompletion.TaskInstanceId != replacementCompletion.TaskInstanceId)
        {
            return false;
        }

        var existingMethod = existingCompletion.MethodInfo?.FullName;
        var replacementMethod = replacementCompletion.MethodInfo?.FullName;

        var bothCompletionMethods =
            (existingMethod == FinishContinuationsMethod && replacementMethod == RunContinuationsMethod) ||
            (existingMethod == RunContinuationsMethod && replacementMethod == FinishContinuationsMethod);
        if (!bothCompletionMethods)
        {
            return false;
        }

        canonicalCompletion = existingMethod == RunContinuationsMethod
            ? existingCompletion
            : replacementCompletion;

        return true;
    }

    /// <summary>
    /// Links each stage to the first machine in list order that is still open (EndedAt 0), started
    /// at or before the stage, and has the same TaskInstanceId. Unmatched stages are compacted to
    /// the front in their original order and the tail is cut off, so the list changes in place:
    /// stages [s1, s2, s3] with only s2 matched leave [s1, s3].
    /// </summary>
    private void AssociateExecutionStagesWithMachines(List<AsyncStateMachineExecutionStage> executionStages, List<AsyncStateMachineInfo> stateMachines)
    {
        if (executionStages.Count == 0 || stateMachines.Count == 0)
        {
            return;
        }

        var unassociatedIndex = 0;
        
        for (var i = 0; i < executionStages.Count; i++)
        {
            var executionStage = executionStages[i];
            AsyncStateMachineInfo? owningStateMachine = null;
            
            for (var j = 0; j < stateMachines.Count; j++)
            {
                var sm = stateMachines[j];
                
                if (sm.StartedAt <= executionStage.StartedAt &&
                    sm.EndedAt == 0 &&
                    sm.TaskInstanceId == executionStage.TaskInstanceId)
                {
                    owningStateMachine = sm;
                    break;
                }
            }

            if (owningStateMachine != null)
            {
                // A stage may belong to only one machine; finding a second owner throws instead of
                // relinking it.
                if (executionStage.StateMachine != null)
                {
                    throw new InvalidOperationException($"Execution stage {executionStage.OwningThreadKey}:{executionStage.RootCallId} is already associated with state machine {executionStage.StateMachine.Name}:{executionStage.StateMachine.EntryPoint.OwningTrace.Key} when trying to add to {owningStateMachine.Name}:{owningStateMachine.EntryPoint.OwningTrace.Key}");
                }
                
                owningStateMachine.ExecutionStages.Add(executionStage);
                executionStage.StateMachine = owningStateMachine;
            }
            else
            {
                executionStages[unassociatedIndex++] = executionStage;
            }
        }

        if (unassociatedIndex < executionStages.Count)
        {
            executionStages.RemoveRange(unassociatedIndex, executionStages.Count - unassociatedIndex);
        }
    }
    
    /// <summary>
    /// Gives each open machine whose TaskInstanceId is a key in the dictionary that completion
    /// frame as its EndPoint, then removes the applied keys so that only pending completions
    /// remain.
    /// </summary>
    private void ApplyCompletionTimestampsWithMachines(Dictionary<long, ParsedFrame> completionTimestamps, List<AsyncStateMachineInfo> stateMachines)
    {
        if (completionTimestamps.Count == 0 || stateMachines.Count == 0)
        {
            return;
        }

        List<long>? appliedTaskIds = null;

        foreach (var kvp in completionTimestamps)
        {
            for (var i = 0; i < stateMachines.Count; i++)
            {
                var sm = stateMachines[i];
                // No break: every open machine with this task id receives the same EndPoint, and
                // an id matched twice is simply removed once.
                if (sm.EndedAt == 0 && sm.TaskInstanceId == kvp.Key)
                {
                    sm.EndPoint = kvp.Value;
                    appliedTaskIds ??= new List<long>();
                    appliedTaskIds.Add(kvp.Key);
                }
            }
        }

        if (appliedTaskIds == null)
        {
            return;
        }

        // All appropriate task completions are processed, any preserved are either pending or from an earlier threadpool boundary
        for (var i = 0; i < appliedTaskIds.Count; i++)
        {
            completionTimestamps.Remove(appliedTaskIds[i]);
        }
    }

    public void Complete(List<ExecutionFlowStep> sequence)
    {
        // Detect out of order sequences
        for (var i = 1; i < sequence.Count; i++)
        {
            // The first adjacent inversion triggers a sort into a new list, so timestamps 5, 3, 9
            // become 3, 5, 9. OrderBy is stable, so equal timestamps keep their relative order.
            if (sequence[i - 1].Timestamp > sequence[i].Timestamp)
            {
                Sequence = sequence.OrderBy(step => step.Timestamp).ToList();
                Completed = true;
                OnCompleted?.Invoke(this, null!);
                return;
            }
        }
        
        // The list is already in order, so the caller's list instance is kept rather than copied.
        Sequence = sequence;
        Completed = true;
        // Handlers receive null event arguments.
        OnCompleted?.Invoke(this, null!);
    }
}
