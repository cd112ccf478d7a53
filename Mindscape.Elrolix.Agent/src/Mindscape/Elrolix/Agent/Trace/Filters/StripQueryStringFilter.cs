/*
 * Cuts the primary HTTP trace's URL at its first question mark and keeps only the part before it.
 * Non-HTTP primary traces and null URLs are left untouched, and the filter always returns null.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class StripQueryStringFilter : IBundleFilter
{
    public string Name => "Strip Query String Filter";

    public bool SaveDebugOutputOnFailure => false;

    public IFilterResult Accept(DetailsBundle bundle)
    {
        var trace = bundle.PrimaryTrace as HttpTraceDetails;

        if (trace?.Url != null)
        {
            // A URL without a question mark comes back whole as the single split element.
            trace.Url = trace.Url.Split(new[] { '?' }, StringSplitOptions.None)[0];
        }

        return null;
    }
}
