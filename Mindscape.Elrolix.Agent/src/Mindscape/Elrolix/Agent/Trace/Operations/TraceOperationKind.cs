/*
 * Classifies a trace operation as HTTP request, background work, or unknown.
 */
namespace Mindscape.Elrolix.Agent.Trace.Operations
{
    public enum TraceOperationKind
    {
        Unknown,
        HttpRequest,
        Background
    }
}
