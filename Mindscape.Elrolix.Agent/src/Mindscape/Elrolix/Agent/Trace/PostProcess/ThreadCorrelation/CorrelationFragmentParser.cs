/*
 * Turns each TraceDetails in a bundle into a call tree and then into logical flows, and wraps
 * every flow as a CorrelationFragment that carries the bundle's process type and metadata. Traces
 * of other types add nothing, and neither do traces for which no flows are built. A trace's caches
 * are wiped once its tree has been built.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class CorrelationFragmentParser: ICorrelationFragmentParser
{
    public CorrelationFragmentCollection Parse(DetailsBundle bundle)
    {
        var result = new CorrelationFragmentCollection(bundle);
        // Captured once, so every fragment from one bundle gets the same creation time.
        var now = DateTime.Now;

        foreach (var trace in bundle.Traces)
        {
            if (trace is not TraceDetails traceDetails)
            {
                continue;
            }
            
            var tree = CallTreeBuilder.ConvertToTree(trace);
            traceDetails.WipeCaches();
            
            var flows = LogicalFlowBuilder.BuildFromCallTree(tree);
            if (flows == null)
            {
                continue;
            }
            
            foreach (var flow in flows)
            {
                var fragment = new CorrelationFragment(flow, now) 
                { 
                    ProcessType = bundle.ProcessType,
                    Metadata = bundle.Metadata,
                };
                                    
                result.Fragments.Add(fragment);
            }
        }

        return result;
    }
}
