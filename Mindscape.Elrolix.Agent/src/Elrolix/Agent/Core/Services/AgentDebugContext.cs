/*
 * Immutable record pairing a trace manager with an async correlation manager, compared by value.
 */
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

namespace Elrolix.Agent.Core.Services;

public sealed record AgentDebugContext(
    TraceManager TraceManager,
    IAsyncCorrelationManager AsyncCorrelationManager);
