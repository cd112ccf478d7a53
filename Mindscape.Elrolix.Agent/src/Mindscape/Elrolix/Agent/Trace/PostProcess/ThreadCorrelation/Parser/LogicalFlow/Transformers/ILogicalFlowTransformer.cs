/*
 * Turns one parsed frame into another, which may be the same instance.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.LogicalFlow.Transformers
{
    public interface ILogicalFlowTransformer
    {
        ParsedFrame Transform(ParsedFrame frame);
    }
}
