/*
 * Rebuilds a trace's URL from its scheme, host and path when the current URL is empty, relative
 * (starting with '/') or was itself built from HTTP details. If that full build is not possible
 * but a path is known and the URL is empty, the path without its query becomes the URL. The return
 * value says whether the URL was set.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore.UriBuilders;

public class BestAvailableUriBuilder : IUriBuilder
{
    public bool TryUpdateUrl(HttpTraceDetails traceDetails)
    {
        // Null when the URL is null, and GetValueOrDefault below treats that null as false.
        var startsWithForwardSlash = traceDetails.Url?.StartsWith('/');

        if ((traceDetails.UrlWasBuiltFromHttpDetails || startsWithForwardSlash.GetValueOrDefault() || string.IsNullOrEmpty(traceDetails.Url)) &&
            !string.IsNullOrEmpty(traceDetails.Scheme) && !string.IsNullOrEmpty(traceDetails.Host) && !string.IsNullOrEmpty(traceDetails.Path))
        {
            try
            {
                traceDetails.Url = new Uri($"{traceDetails.Scheme}://{traceDetails.Host}{traceDetails.Path}").GetLeftPart(UriPartial.Path);
                traceDetails.UrlWasBuiltFromHttpDetails = true;
                return true;
            }
            catch (UriFormatException)
            {
                // Parts that do not form a valid URI raise TraceMissingInfoException instead of
                // leaving a partial URL.
                throw new Agent.Trace.PostProcess.TraceMissingInfoException($"Unable to build a valid URL from {traceDetails.Scheme} and {traceDetails.Host}{traceDetails.Path}");
            }
        }

        // Reached when scheme or host is missing, or when an existing absolute URL was kept. An
        // existing URL is never replaced here.
        if (!string.IsNullOrEmpty(traceDetails.Path) && string.IsNullOrEmpty(traceDetails.Url))
        {
            // Without scheme/host we still need a url value. Use path as url value.
            traceDetails.Url = traceDetails.Path.Split('?')[0];
            // Setting this flag lets a later call with the full scheme, host and path replace this
            // path-only URL.
            traceDetails.UrlWasBuiltFromHttpDetails = true;
            return true;
        }

        return false;
    }
}
