using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

/// <summary>
/// Extends automatically captured root profiler operations to include captured child calls that
/// complete after the root method has already exited.
/// </summary>
/// <remarks>
/// Automatic web operations are created around framework callbacks. Some application work, such as
/// scheduled background completion, is intentionally outside timeline-call parentage but shares the
/// same profiler operation id and starts during the root method. Those captured children need to
/// remain visible to the completed waterfall and to the operation CPU/call-tree window.
/// </remarks>
public sealed class ExpandAutomaticOperationCallDurations : ITraceTransformer
{
    /// <summary>
    /// Claims only root-level methods so the transformer runs once per trace.
    /// </summary>
    public bool Handles(MethodPair method) => method.Call.ParentId == 0;

    /// <summary>
    /// Extends active ancestors through the latest captured descendant in the profiler operation.
    /// </summary>
    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Only the first root that is not removed does the work, so ancestors are widened once per
        // trace even when several roots exist.
        if (context.Trace.OperationId == 0 || !IsFirstActiveRootMethod(method, context))
        {
            return;
        }

        var calls = new Dictionary<int, ProfiledCall>(context.Trace.Calls.Count);
        foreach (var call in context.Trace.Calls)
        {
            if (!call.Removed)
            {
                calls[call.Id] = call;
            }
        }

        foreach (var call in calls.Values)
        {
            var callEnd = EndTimestamp(call);
            var ancestorId = call.ParentId;
            var visited = new HashSet<int>();

            while (ancestorId > 0 && visited.Add(ancestorId) && calls.TryGetValue(ancestorId, out var ancestor))
            {
                // A call that starts before this ancestor is not treated as its work, so the chain
                // stops extending there.
                if (call.Timestamp < ancestor.Timestamp)
                {
                    break;
                }

                var ancestorEnd = EndTimestamp(ancestor);
                if (callEnd > ancestorEnd)
                {
                    ancestor.Duration = callEnd - ancestor.Timestamp;
                }

                // The widened end carries upward, so each higher ancestor is extended at least as
                // far as the node below it.
                callEnd = Math.Max(callEnd, EndTimestamp(ancestor));
                ancestorId = ancestor.ParentId;
            }
        }
    }

    private static bool IsFirstActiveRootMethod(MethodPair method, ITransformerContext context)
    {
        foreach (var candidate in context.GetAllReadOnly())
        {
            if (!candidate.Call.Removed && candidate.Call.ParentId == 0)
            {
                return ReferenceEquals(candidate.Call, method.Call);
            }
        }

        return false;
    }

    private static long EndTimestamp(ProfiledCall call)
        => call.Timestamp + Math.Max(0, call.Duration);
}
