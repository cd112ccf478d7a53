/*
 * Rejects a bundle unless TraceOperationClassifier sees it as an inbound HTTP request or a
 * background operation; those two kinds return null, and Unknown gets a failure result.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.Operations;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public sealed class InboundHttpRequestFilter : IBundleFilter
    {
        public string Name => "Inbound HTTP Request Only";
        public bool SaveDebugOutputOnFailure => false;

        public IFilterResult Accept(DetailsBundle bundle)
        {
            var kind = TraceOperationClassifier.Classify(bundle);
            return kind == TraceOperationKind.HttpRequest || kind == TraceOperationKind.Background
                ? null
                : new FilterFailureResult("Trace does not contain an inbound HTTP URL");
        }
    }

}
