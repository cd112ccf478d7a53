/*
 * Fails HTTP traces whose URL ends in a static-file extension: scripts, stylesheets, source maps,
 * text, images and fonts. Non-HTTP traces and URLs without an extension pass with null.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class StaticResourceWebFilter : TraceFilterBase, IBundleFilter
{
    private static readonly string[] ImageExtensions = new[] { ".gif", ".png", ".jpg", ".jpeg", ".bmp", ".ico", ".svg" };
    private static readonly string[] FontExtensions = new[] { ".ttf", ".woff", ".woff2" };

    public string Name => "Static Resource Web";

    public override IFilterResult Accept(ITraceDetails trace)
    {
        var webActionTrace = trace as HttpTraceDetails;

        if (webActionTrace == null)
        {
            return null;
        }

        string extension = null;

        try
        {
            // GetExtension returns the text from the last dot in the final segment, including the
            // dot, so /site.css gives .css. Anything after it stays attached, so /site.css?v=2
            // gives .css?v=2, which matches none of the checks below.
            extension = System.IO.Path.GetExtension(webActionTrace.Url);
        }
        catch (ArgumentException) { }

        if (string.IsNullOrEmpty(extension))
        {
            return null;
        }

        // These comparisons and the array lookups are ordinal and case-sensitive, so .JS or .PNG
        // do not match.
        if (extension == ".js")
        {
            return new FilterFailureResult("Excluding JavaScript");
        }

        if (extension == ".css")
        {
            return new FilterFailureResult("Excluding CSS");
        }

        if (extension == ".map")
        {
            return new FilterFailureResult("Excluding Map Files");
        }

        if (extension == ".txt")
        {
            return new FilterFailureResult("Excluding text files");
        }

        if (ImageExtensions.Contains(extension))
        {
            return new FilterFailureResult("Excluding image files");
        }

        if (FontExtensions.Contains(extension))
        {
            return new FilterFailureResult("Excluding font files");
        }

        return null;
    }
}
