using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Aggregation;

/// <summary>
/// Combines a run of back-to-back sibling calls of the same method, none of which has calls of its
/// own, into one call: it starts with the first, its duration is their sum, and it counts the
/// instances with the shortest and longest of them. With sources given, only calls from those
/// sources are combined. The runs are found under each call as it is visited, and the root calls
/// are checked when the first of them is visited.
/// </summary>
public class CombineRepeatingMethodCalls : ITraceTransformer
{
    private readonly HashSet<MethodCallSource>? _sources;

    public CombineRepeatingMethodCalls()
    {
    }

    public CombineRepeatingMethodCalls(params MethodCallSource[] sources)
    {
        _sources = new HashSet<MethodCallSource>(sources);
    }

    public bool Handles(MethodPair method)
    {
        return !method.Call.Removed;
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        CombineRuns(context.Trace, context.Trace.GetChildrenByParentId(method.Call.Id));

        if (method.Call.ParentId == 0)
        {
            var roots = context.Trace.GetChildrenByParentId(0);
            if (roots.Count > 0 && ReferenceEquals(roots[0], method.Call))
            {
                CombineRuns(context.Trace, roots);
            }
        }
    }

    private void CombineRuns(ITraceDetails trace, List<ProfiledCall> siblings)
    {
        var start = 0;
        while (start < siblings.Count)
        {
            var end = start + 1;
            if (IsCombinable(trace, siblings[start]))
            {
                var first = (ProfiledMethodCall)siblings[start];
                while (end < siblings.Count && siblings[end] is ProfiledMethodCall next &&
                       next.FunctionId == first.FunctionId && next.Source == first.Source && IsCombinable(trace, next))
                {
                    end++;
                }

                if (end - start > 1)
                {
                    Combine(trace, siblings, start, end);
                }
            }

            start = end;
        }
    }

    private bool IsCombinable(ITraceDetails trace, ProfiledCall call)
    {
        return call is ProfiledMethodCall methodCall &&
               (_sources == null || _sources.Contains(methodCall.Source)) &&
               trace.GetChildrenByParentId(call.Id).Count == 0;
    }

    private static void Combine(ITraceDetails trace, List<ProfiledCall> siblings, int start, int end)
    {
        var first = (ProfiledMethodCall)siblings[start];
        long duration = 0, minDuration = long.MaxValue, maxDuration = long.MinValue;
        int instanceCount = 0, errorCount = 0;
        for (var i = start; i < end; i++)
        {
            var call = (ProfiledMethodCall)siblings[i];
            // A call combined before counts its instances; any other call is a single instance.
            var combinedBefore = call.InstanceCount > 0;
            duration += call.Duration;
            minDuration = Math.Min(minDuration, combinedBefore ? call.MinDuration : call.Duration);
            maxDuration = Math.Max(maxDuration, combinedBefore ? call.MaxDuration : call.Duration);
            instanceCount += combinedBefore ? call.InstanceCount : 1;
            errorCount += call.ErrorCount;
            trace.Remove(call);
        }

        var combined = new ProfiledMethodCall
        {
            ParentId = first.ParentId,
            FunctionId = first.FunctionId,
            InstanceId = first.InstanceId,
            Source = first.Source,
            Arguments = first.Arguments,
            ReturnValue = ((ProfiledMethodCall)siblings[end - 1]).ReturnValue,
            Tags = first.Tags,
            IsTail = first.IsTail,
            Timestamp = first.Timestamp,
            Duration = duration,
            DurationExcludingChildren = duration,
            ErrorCount = errorCount,
            InstanceCount = instanceCount,
            MinDuration = minDuration,
            MaxDuration = maxDuration
        };
        trace.InsertBefore(combined, first);
    }
}
