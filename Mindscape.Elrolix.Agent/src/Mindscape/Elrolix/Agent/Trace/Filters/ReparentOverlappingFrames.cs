/*
 * Re-parents calls other than method, thread and exception calls under an earlier sibling when
 * they start before that sibling ends. It walks each trace's calls from last to first. Siblings
 * are the calls sharing the same parent, ordered by timestamp. The filter returns null in every
 * case, including a null bundle.
 */
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class ReparentOverlappingFrames : IBundleFilter
{
    public string Name => "Reparent Overlapping Frames";

    public bool SaveDebugOutputOnFailure => false;

    public IFilterResult Accept(DetailsBundle bundle)
    {
        if (bundle == null)
        {
            return null;
        }

        foreach (var trace in bundle.Traces)
        {
            for (var i = trace.Calls.Count - 1; i >= 0; i--)
            {
                var call = trace.Calls[i];

                if (call is ProfiledMethodCall or ProfiledThreadCall or ProfiledExceptionCall)
                {
                    continue;
                }

                // A call with ParentId 0 gets a one-item sibling list, so it always sits at index
                // 0 and is left alone.
                var siblings = call.ParentId != 0
                    ? trace.GetChildrenByParentId(call.ParentId).OrderBy(c => c.Timestamp).ToList()
                    : new List<ProfiledCall> { call };
                var currentIndex = siblings.IndexOf(call);

                if (currentIndex == 0)
                {
                    continue;
                }

                // Only the sibling immediately before the call in timestamp order is compared.
                var previousSibling = siblings[currentIndex - 1];
                var previousSiblingEndTime = previousSibling.Timestamp + previousSibling.Duration;

                // Example: a previous sibling at 100 with duration 50 ends at 150. A call starting
                // at 140 becomes its child, while one starting at 150 stays where it is.
                if (call.Timestamp >= previousSiblingEndTime)
                {
                    continue;
                }

                call.ParentId = previousSibling.Id;
            }
        }

        return null;
    }
}
