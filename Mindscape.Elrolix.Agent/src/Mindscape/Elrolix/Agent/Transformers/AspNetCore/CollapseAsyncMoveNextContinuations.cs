using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

/// <summary>
/// Simplifies the APM trace tree for ASP.NET Core controller actions by merging async state machine
/// continuations.
/// </summary>
/// <remarks>
/// When an action awaits work, the compiler emits a sequence of <c>…&lt;TMethod&gt;d__N.MoveNext()</c>
/// frames that all share the same AsyncTaskId argument but have different invocation ids. Without
/// collapsing they'd show up as several separate <c>MyController.Method</c> nodes, making the
/// trace unreadable.
///
/// The transformer walks all 'MoveNext' calls, groups those belonging to the same logical invocation
/// (same ClassName, MethodName, AsyncTaskId), and merges them into a single timeline node.
/// The earliest-timestamped member is kept as the canonical node; all other segments are removed and
/// their children are re-parented to the canonical node.
/// Async frames assigned under framework await wrappers are also attached under related app-code
/// continuations, so await boundaries do not split logical controller timelines.
/// </remarks>
public sealed class CollapseAsyncMoveNextContinuations : ITraceTransformer
{
    /// <summary>
    /// Claims only root-level methods (ParentId == 0) as entry points for the async merge pass.
    /// </summary>
    public bool Handles(MethodPair method) => method.Call.ParentId == 0;

    /// <summary>
    /// Performs the full async-continuation merge pass over the trace tree.
    /// </summary>
    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Every root-level call is claimed, but the merge pass must run once per trace, so only
        // the trace's entry point proceeds.
        if (!ReferenceEquals(context.Trace.EntryPoint, method.Call))
        {
            return;
        }

        // With no operation id there is no profiler operation to merge within, so the trace is
        // left as recorded.
        if (context.Trace.OperationId == 0)
        {
            return;
        }

        var canonicalByOperation = new Dictionary<OperationKey, List<MethodPair>>();
        var operationByMethod = new Dictionary<int, OperationKey>();
        var operationByTaskId = new Dictionary<(string ClassName, string MethodName, ulong TaskId), OperationKey>();
        var asyncContinuations = new List<MethodPair>();
        var internalBackgroundScopeOwners = new HashSet<int>();

        // Track every async continuation before rewiring so parent-pointer changes cannot hide late
        // continuations from later merge passes.
        foreach (var candidate in context.GetAllReadOnly())
        {
            // The owner marker is an internal tag: it is recorded here and stripped so it never
            // reaches display, and an emptied tag set becomes null rather than an empty
            // collection.
            if (candidate.Call.Tags?.Contains("__elrolix_internal_background_scope_owner") == true)
            {
                internalBackgroundScopeOwners.Add(candidate.Call.Id);
                candidate.Call.Tags.TagSet.Remove("__elrolix_internal_background_scope_owner");
                if (candidate.Call.Tags.Count == 0)
                {
                    candidate.Call.Tags = null;
                }
            }

            if (IsAsyncContinuation(candidate))
            {
                asyncContinuations.Add(candidate);
            }
        }

        // Ordering by timestamp, then by id, makes the first continuation seen for a task the
        // earliest, so it opens the operation that later segments join.
        asyncContinuations.Sort((left, right) =>
        {
            var comparison = left.Call.Timestamp.CompareTo(right.Call.Timestamp);
            return comparison == 0 ? left.Call.Id.CompareTo(right.Call.Id) : comparison;
        });

        foreach (var continuation in asyncContinuations)
        {
            var taskId = GetAsyncTaskId(continuation);
            var taskKey = (continuation.MethodInfo.ClassName, continuation.MethodInfo.MethodName, taskId);
            OperationKey operation;

            // A zero task id means the id was missing or not positive, so each such segment forms
            // its own operation instead of merging with unrelated ones.
            if (taskId == 0)
            {
                operation = new OperationKey(
                    continuation.MethodInfo.ClassName,
                    continuation.MethodInfo.MethodName,
                    0,
                    continuation.Call.Id);
            }
            else if (!operationByTaskId.TryGetValue(taskKey, out operation) || GetAsyncState(continuation) == -1)
            {
                operation = new OperationKey(
                    continuation.MethodInfo.ClassName,
                    continuation.MethodInfo.MethodName,
                    taskId,
                    continuation.Call.Id);
                operationByTaskId[taskKey] = operation;
            }

            if (!canonicalByOperation.TryGetValue(operation, out var operationContinuations))
            {
                operationContinuations = new List<MethodPair>();
                canonicalByOperation.Add(operation, operationContinuations);
            }

            operationContinuations.Add(continuation);
            operationByMethod[continuation.Call.Id] = operation;
        }

        var connectedContinuations = new List<(OperationKey Parent, OperationKey Child, long Timestamp)>();
        foreach (var candidate in context.GetAllReadOnly())
        {
            // Negative states are skipped here, so only resumed segments (state 0 or above) are
            // treated as being resumed inline by an awaited callee.
            if (!IsAsyncContinuation(candidate) || GetAsyncState(candidate) < 0)
            {
                continue;
            }

            var parent = context.GetById(candidate.Call.ParentId);
            if (parent is not null
                && IsAsyncContinuation(parent)
                && operationByMethod.TryGetValue(parent.Call.Id, out var parentOperation)
                && operationByMethod.TryGetValue(candidate.Call.Id, out var childOperation)
                && parentOperation != childOperation)
            {
                // The resumed segment is lifted to its grandparent, out from under the other
                // operation, before collapsing; the recorded link is kept so the nesting can be
                // rebuilt the right way round afterwards.
                candidate.Call.ParentId = parent.Call.ParentId;
                connectedContinuations.Add((parentOperation, childOperation, candidate.Call.Timestamp));
            }
        }

        var canonicalByOperationId = new Dictionary<OperationKey, ProfiledCall>();
        foreach (var pair in canonicalByOperation)
        {
            // Collapse removes non-canonical segments, so from here on each operation is addressed
            // only through its surviving canonical call.
            canonicalByOperationId[pair.Key] = Collapse(pair.Value, context);
        }

        var backgroundScopeReplacements = new HashSet<int>();
        var suppressedBackgroundScopeParents = new HashSet<OperationKey>();
        foreach (var ownerId in internalBackgroundScopeOwners)
        {
            // An owner that was merged away is represented by its canonical call; that operation
            // is also kept from being nested under an awaiting caller below.
            if (operationByMethod.TryGetValue(ownerId, out var operation)
                && canonicalByOperationId.TryGetValue(operation, out var replacement))
            {
                suppressedBackgroundScopeParents.Add(operation);
                backgroundScopeReplacements.Add(replacement.Id);
            }
            else
            {
                backgroundScopeReplacements.Add(ownerId);
            }
        }

        // Connections are applied in resume order so earlier awaits are attached before later
        // ones.
        connectedContinuations.Sort((left, right) => left.Timestamp.CompareTo(right.Timestamp));
        foreach (var connection in connectedContinuations)
        {
            if (suppressedBackgroundScopeParents.Contains(connection.Child))
            {
                continue;
            }

            // The recorded parent is the awaited callee whose completion resumed the child inline,
            // so the callee is attached under the resumed caller.
            if (canonicalByOperationId.TryGetValue(connection.Parent, out var child)
                && canonicalByOperationId.TryGetValue(connection.Child, out var parent)
                && !ReferenceEquals(child, parent)
                && !WouldCreateCycle(child.Id, parent.Id, context))
            {
                child.ParentId = parent.Id;

                // The parent's end is taken before moving its start, so pulling the start back to
                // the callee's start never shortens the node. For example, parent 100–150 with
                // callee at 80 becomes 80–150, duration 70.
                var originalParentEnd = EndTimestampIncludingDescendants(parent, context, []);
                if (parent.Timestamp > child.Timestamp)
                {
                    parent.Timestamp = child.Timestamp;
                    parent.Duration = Math.Max(0, originalParentEnd - parent.Timestamp);
                }

                AlignAwaitedCompletion(child, connection.Timestamp, context);
            }
        }

        // Background scope owners are dissolved last: their children move up one level and the
        // owner is removed. The entry point is never removed, so the trace keeps its root.
        foreach (var id in backgroundScopeReplacements)
        {
            var call = context.Trace.GetCallById(id);
            if (call is null || ReferenceEquals(call, context.Trace.EntryPoint))
            {
                continue;
            }

            foreach (var child in context.Trace.GetChildrenByParentId(call.Id))
            {
                child.ParentId = call.ParentId;
            }

            context.Trace.Remove(call);
        }
    }

    /// <summary>
    /// Merges the segments of one operation into its earliest segment and returns that surviving
    /// call.
    /// </summary>
    private static ProfiledCall Collapse(List<MethodPair> continuations, ITransformerContext context)
    {
        continuations.Sort((left, right) =>
        {
            var comparison = left.Call.Timestamp.CompareTo(right.Call.Timestamp);
            return comparison == 0 ? left.Call.Id.CompareTo(right.Call.Id) : comparison;
        });

        var first = continuations[0];
        var wrapper = FindAwaitWrapper(first, context);
        // When an "await" wrapper exists, the merged node starts at the wrapper's start so the
        // await time counts as part of the call.
        var wrapperTimestamp = wrapper?.Call.Timestamp ?? first.Call.Timestamp;

        // Normal MoveNext chains are simple: keep the first segment, remove later segments, and
        // re-attach their children to the surviving node.
        var canonical = first.Call;
        // The end covers the wrapper too, so removing the wrapper cannot cut time off the merged
        // node.
        var endTimestamp = Math.Max(
            EndTimestampIncludingDescendants(canonical, context, []),
            EndTimestamp(wrapper?.Call));
        foreach (var candidate in continuations)
        {
            if (ReferenceEquals(candidate.Call, canonical)
                || !context.Trace.GetChildrenByParentId(candidate.Call.Id).Contains(canonical))
            {
                continue;
            }

            // Loop and branch transitions can point a later segment back to the initial segment.
            // In that rare shape the segments are left unmerged and the first segment is returned.
            return canonical;
        }

        foreach (var pair in continuations)
        {
            var candidate = pair.Call;
            // The end is read before a segment is removed, while its children are still reachable
            // under it.
            endTimestamp = Math.Max(endTimestamp, EndTimestampIncludingDescendants(candidate, context, []));
            if (ReferenceEquals(candidate, canonical))
            {
                continue;
            }

            var children = context.Trace.GetChildrenByParentId(candidate.Id);
            foreach (var child in children)
            {
                child.ParentId = canonical.Id;
            }

            context.Trace.Remove(candidate);
        }

        // Move the real await boundary under the canonical async method and remove the compiler's
        // synthetic continuation method metadata. The canonical node then spans from the wrapper's
        // start (or its own start) to the latest end of all merged segments.
        if (wrapper is not null)
        {
            var wrapperCall = wrapper.Call;
            // The canonical node takes the wrapper's place in the tree; its other children move
            // under the canonical node so none are orphaned when the wrapper is removed.
            canonical.ParentId = wrapperCall.ParentId;
            foreach (var child in context.Trace.GetChildrenByParentId(wrapperCall.Id))
            {
                if (!ReferenceEquals(child, canonical))
                {
                    child.ParentId = canonical.Id;
                }
            }

            context.Trace.Remove(wrapperCall);
        }

        canonical.Timestamp = wrapperTimestamp;
        // For example, wrapper at 10 and the latest segment end at 90 give a duration of 80.
        canonical.Duration = endTimestamp - wrapperTimestamp;

        return canonical;
    }

    private static void AlignAwaitedCompletion(ProfiledCall callee, long resumedAt, ITransformerContext context)
    {
        // A resume time at or before the callee's start gives no window to align to, so the callee
        // is left as it is.
        if (resumedAt <= callee.Timestamp)
        {
            return;
        }

        ShiftLateDependencies(callee, callee.Timestamp, resumedAt, context, []);
        // The callee ends exactly when its caller resumed, because that resume is its observed
        // completion.
        callee.Duration = resumedAt - callee.Timestamp;
    }

    private static void ShiftLateDependencies(
        ProfiledCall parent,
        long earliestTimestamp,
        long completedAt,
        ITransformerContext context,
        HashSet<int> visited)
    {
        if (parent is null || !visited.Add(parent.Id))
        {
            return;
        }

        foreach (var child in context.Trace.GetChildrenByParentId(parent.Id))
        {
            // Only query and external calls are pulled back inside the completion time; method
            // calls are only walked so their query and external descendants are reached.
            if (child is ProfiledQueryCall or ProfiledExternalCall)
            {
                var duration = Math.Max(0, child.Duration);
                if (child.Timestamp + duration > completedAt)
                {
                    // The shifted call may not start before its ancestor chain or after the
                    // completion. For example, completion 100, duration 30, floor 90 gives a span
                    // of 90–100.
                    var minimumTimestamp = Math.Min(completedAt, Math.Max(earliestTimestamp, parent.Timestamp));
                    child.Timestamp = Math.Max(minimumTimestamp, completedAt - duration);
                    child.Duration = completedAt - child.Timestamp;
                }
            }

            ShiftLateDependencies(
                child,
                Math.Max(earliestTimestamp, child.Timestamp),
                completedAt,
                context,
                visited);
        }
    }

    private static bool WouldCreateCycle(int childId, int parentId, ITransformerContext context)
    {
        var visited = new HashSet<int>();
        // Walks up from the proposed parent. Reaching the child means the new edge would close a
        // loop; the visited set ends the walk on loops that already exist.
        while (parentId > 0 && visited.Add(parentId))
        {
            if (parentId == childId)
            {
                return true;
            }

            var parent = context.Trace.GetCallById(parentId);
            parentId = parent?.ParentId ?? 0;
        }

        return false;
    }

    private static long EndTimestampIncludingDescendants(
        ProfiledCall? call,
        ITransformerContext context,
        HashSet<int> visited)
    {
        // A call that was already visited adds only its own end and is not walked again, which
        // stops recursion on cyclic parent links.
        if (call is null || !visited.Add(call.Id))
        {
            return EndTimestamp(call);
        }

        var endTimestamp = EndTimestamp(call);
        foreach (var child in context.Trace.GetChildrenByParentId(call.Id))
        {
            endTimestamp = Math.Max(endTimestamp, EndTimestampIncludingDescendants(child, context, visited));
        }

        return endTimestamp;
    }

    private static MethodPair? FindAwaitWrapper(MethodPair first, ITransformerContext context)
    {
        var parent = context.GetById(first.Call.ParentId);
        if (parent is null)
        {
            return null;
        }

        if (!string.Equals(parent.MethodInfo.ClassName, first.MethodInfo.ClassName, StringComparison.Ordinal)
            || !string.Equals(parent.MethodInfo.MethodName, "await " + first.MethodInfo.MethodName, StringComparison.Ordinal))
        {
            return null;
        }

        return parent;
    }

    // ── Identification ────────────────────────────────────────────────────────

    /// <summary>
    /// Detects whether a method represents a compiler-generated async continuation segment.
    /// </summary>
    /// <remarks>
    /// Async continuations are identified by having exactly two arguments named "AsyncTaskId" and
    /// "AsyncState". We avoid matching on method names because the naming varies by runtime and
    /// compiler version.
    /// </remarks>
    private static bool IsAsyncContinuation(MethodPair method)
    {
        // A continuation must have a nonzero instance and exactly two arguments, and both names
        // must carry a value.
        if (method.Call.InstanceId == 0 || method.Call.Arguments is not { Count: 2 })
        {
            return false;
        }

        bool hasTaskId = false, hasState = false;
        foreach (var arg in method.Call.Arguments)
        {
            if (arg.ValueCount == 0)
            {
                continue;
            }

            hasTaskId |= string.Equals(arg.Name, "AsyncTaskId", StringComparison.Ordinal);
            hasState |= string.Equals(arg.Name, "AsyncState", StringComparison.Ordinal);
        }

        return hasTaskId && hasState;
    }

    /// <summary>
    /// Extracts the AsyncState argument value; returns <c>int.MinValue</c> if not present.
    /// </summary>
    private static int GetAsyncState(MethodPair method)
    {
        if (method.Call.Arguments is null)
        {
            return int.MinValue;
        }

        foreach (var arg in method.Call.Arguments)
        {
            if (string.Equals(arg.Name, "AsyncState", StringComparison.Ordinal) && arg.ValueCount != 0)
            {
                // State may be boxed as either int or long depending on the runtime.
                var raw = arg.Values[0];
                // A long outside the int range, or any other type, is treated as missing
                // (int.MinValue), which the callers treat as a negative state.
                return raw switch
                {
                    int v => v,
                    long v when v is >= int.MinValue and <= int.MaxValue => (int)v,
                    _ => int.MinValue,
                };
            }
        }

        return int.MinValue;
    }

    /// <summary>
    /// Extracts the AsyncTaskId argument value; returns 0 if not present.
    /// </summary>
    private static ulong GetAsyncTaskId(MethodPair method)
    {
        if (method.Call.Arguments is null)
        {
            return 0;
        }

        foreach (var arg in method.Call.Arguments)
        {
            if (string.Equals(arg.Name, "AsyncTaskId", StringComparison.Ordinal) && arg.ValueCount != 0)
            {
                // Zero and negative signed values map to 0, which the caller treats as having no
                // task id.
                return arg.Values[0] switch
                {
                    int v when v > 0  => (ulong)v,
                    long v when v > 0 => (ulong)v,
                    uint v            => (ulong)v,
                    ulong v           => v,
                    _                 => 0
                };
            }
        }

        return 0;
    }

    private static long EndTimestamp(ProfiledCall? call)
        => call is null ? 0 : call.Timestamp + Math.Max(0, call.Duration);

    private readonly record struct OperationKey(
        string ClassName,
        string MethodName,
        ulong TaskId,
        int InvocationId);
}
