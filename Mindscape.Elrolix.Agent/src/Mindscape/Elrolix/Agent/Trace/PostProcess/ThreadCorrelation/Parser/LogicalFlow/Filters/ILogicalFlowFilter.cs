/*
 * Decides with a boolean whether to filter a parsed frame, given context.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters
{
    public interface ILogicalFlowFilter
    {
        bool Filter(ParsedFrame frame, LogicalFlowFilterContext context);
    }
}
