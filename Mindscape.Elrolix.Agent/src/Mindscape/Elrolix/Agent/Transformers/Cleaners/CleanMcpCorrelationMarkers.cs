/*
 * Matches one class name exactly and removes each frame from that class.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    /// <summary>
    /// Strips the MCP correlation-marker span from the trace.
    /// </summary>
    public sealed class CleanMcpCorrelationMarkers : ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // A null method or MethodInfo makes the left side null, which never equals the name,
            // so Handles returns false.
            return method?.MethodInfo?.ClassName
                == "Elrolix.API.ApiService.Mcp.McpCorrelationMarkers";
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
