using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.Extensions;

public static class TraceDetailsExtensions
{
    /// <summary>
    /// A completed trace is dropped instead of bundled when it was marked for discarding or holds
    /// no calls.
    /// </summary>
    public static bool ShouldBeDiscarded(this ITraceDetails trace) => trace.Discard || trace.Calls.Count == 0;
}
