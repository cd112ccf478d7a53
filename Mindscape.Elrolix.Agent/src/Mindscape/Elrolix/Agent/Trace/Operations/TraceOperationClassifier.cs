/*
 * Sorts a bundle into Background, HttpRequest or Unknown by looking only at its primary trace; a
 * null bundle or null primary trace yields Unknown.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Operations;

public static class TraceOperationClassifier
{
    public static TraceOperationKind Classify(DetailsBundle bundle)
    {
        // Checked first, so a background trace wins even if it carries a URL.
        if (bundle?.PrimaryTrace?.IsBackgroundOperation == true)
        {
            return TraceOperationKind.Background;
        }

        if (bundle?.PrimaryTrace is HttpTraceDetails httpTrace && !string.IsNullOrWhiteSpace(httpTrace.Url))
        {
            return TraceOperationKind.HttpRequest;
        }

        return TraceOperationKind.Unknown;
    }
}
