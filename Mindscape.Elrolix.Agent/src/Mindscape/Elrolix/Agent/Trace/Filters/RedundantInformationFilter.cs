/*
 * Prunes a trace's method, query, external-call and exception descriptions down to those whose ids
 * at least one of its calls references. Each pass collects the ids of one call kind into a shared
 * pooled buffer, sorts that prefix and filters the matching list in place with binary search.
 * After all four passes, TraceDetails instances get their metadata indexes rebuilt. The filter
 * never rejects a trace and always returns null.
 */
using System;
using System.Buffers;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class RedundantInformationFilter : TraceFilterBase, IBundleFilter
{
    public string Name => "Remove Redundant info (MethodInfo, QueryInfo, etc)";

    public override IFilterResult Accept(ITraceDetails trace)
    {
        // Each call adds at most one id per pass, so Calls.Count slots suffice. Rent may hand back
        // a larger array, so only the filled prefix is ever read, and a trace with no calls still
        // rents one slot.
        var referencedIds = ArrayPool<int>.Shared.Rent(Math.Max(1, trace.Calls.Count));

        try
        {
            // The passes reuse one buffer. Each overwrites it from index zero and passes its own
            // count, so ids left by an earlier pass are never searched.
            CompactMethods(trace, referencedIds);
            CompactQueries(trace, referencedIds);
            CompactExternalCalls(trace, referencedIds);
            CompactExceptions(trace, referencedIds);

            if (trace is TraceDetails trackedTrace)
            {
                // Runs after all four lists are compacted, so the rebuild sees their final
                // contents.
                trackedTrace.RebuildMetadataIndexes();
            }
        }
        finally
        {
            // Done in finally, so the array goes back to the shared pool even if a pass throws.
            ArrayPool<int>.Shared.Return(referencedIds);
        }

        return null;
    }

    private static void CompactMethods(ITraceDetails trace, int[] referencedIds)
    {
        var referencedCount = 0;

        foreach (var call in trace.Calls)
        {
            if (call is ProfiledMethodCall methodCall)
            {
                // Repeated references to one function add the same id again. This is harmless,
                // because binary search only needs a match.
                referencedIds[referencedCount++] = methodCall.FunctionId;
            }
        }

        SortReferencedIds(referencedIds, referencedCount);

        Compact(trace.Methods, referencedIds, referencedCount, info => info.FunctionId);
    }

    private static void CompactQueries(ITraceDetails trace, int[] referencedIds)
    {
        var referencedCount = 0;

        foreach (var call in trace.Calls)
        {
            if (call is ProfiledQueryCall queryCall)
            {
                referencedIds[referencedCount++] = queryCall.QueryId;
            }
        }

        SortReferencedIds(referencedIds, referencedCount);

        Compact(trace.Queries, referencedIds, referencedCount, info => info.QueryId);
    }

    private static void CompactExternalCalls(ITraceDetails trace, int[] referencedIds)
    {
        var referencedCount = 0;

        foreach (var call in trace.Calls)
        {
            if (call is ProfiledExternalCall externalCall)
            {
                referencedIds[referencedCount++] = externalCall.CallId;
            }
        }

        SortReferencedIds(referencedIds, referencedCount);

        Compact(trace.ExternalCalls, referencedIds, referencedCount, info => info.CallId);
    }

    private static void CompactExceptions(ITraceDetails trace, int[] referencedIds)
    {
        var referencedCount = 0;

        foreach (var call in trace.Calls)
        {
            if (call is ProfiledExceptionCall exceptionCall)
            {
                referencedIds[referencedCount++] = exceptionCall.ExceptionId;
            }
        }

        SortReferencedIds(referencedIds, referencedCount);

        Compact(trace.Exceptions, referencedIds, referencedCount, info => info.ExceptionId);
    }

    /// <summary>
    /// Array.BinarySearch in Compact needs the first count entries sorted. A range of zero or one
    /// entries is already in order.
    /// </summary>
    private static void SortReferencedIds(int[] referencedIds, int count)
    {
        if (count > 1)
        {
            Array.Sort(referencedIds, 0, count);
        }
    }

    /// <summary>
    /// A stable in-place filter: kept items slide forward over removed ones and the tail is cut
    /// once at the end. For ids 4, 9, 4, 7 with referenced ids 4 and 7, items 0, 2 and 3 end in
    /// slots 0, 1 and 2, and one slot is removed. Both entries with id 4 are kept.
    /// </summary>
    private static void Compact<T>(
        System.Collections.Generic.List<T> values,
        int[] referencedIds,
        int referencedIdCount,
        System.Func<T, int> getId
    )
    {
        var keptCount = 0;
        var originalCount = values.Count;

        for (var i = 0; i < originalCount; i++)
        {
            var value = values[i];
            var id = getId(value);

            if (Array.BinarySearch(referencedIds, 0, referencedIdCount, id) >= 0)
            {
                // The write is skipped while nothing has been removed yet, because the item is
                // already in place.
                if (keptCount != i)
                {
                    values[keptCount] = value;
                }

                keptCount++;
            }
        }

        if (keptCount < originalCount)
        {
            values.RemoveRange(keptCount, originalCount - keptCount);
        }
    }
}
