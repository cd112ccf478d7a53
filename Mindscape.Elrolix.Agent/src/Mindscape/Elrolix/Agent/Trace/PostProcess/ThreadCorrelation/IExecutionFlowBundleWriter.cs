/*
 * Writes a logical execution flow as a bundle, returning a result.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public interface IExecutionFlowBundleWriter
    {
        ExecutionFlowBundleWriterResult WriteBundle(LogicalExecutionFlow flow);
    }
}
