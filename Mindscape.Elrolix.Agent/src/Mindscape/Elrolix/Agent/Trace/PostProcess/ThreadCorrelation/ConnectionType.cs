/*
 * Kinds of link tying execution pieces together: callbacks, timers, thread pool work, MCP
 * channels.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public enum ConnectionType
    {
        Unknown,
        AsyncCallback,
        MultiAwaitAsyncCallback,
        IOCallback,
        Timer,
        ThreadPoolTask,
        ThreadPoolStage,
        ExecutionContextCallback,
        McpChannel
    }
}
