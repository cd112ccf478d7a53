/*
 * Logical flow filter tied to one target frame action.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Filters
{
    public interface IActionSpecificLogicalFlowFilter : ILogicalFlowFilter
    {
        FrameAction TargetAction { get; }
    }
}
