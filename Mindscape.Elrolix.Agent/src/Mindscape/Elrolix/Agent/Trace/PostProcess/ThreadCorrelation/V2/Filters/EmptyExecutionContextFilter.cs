/*
 * Decides whether a details bundle contains nothing but a single ExecutionContext::Capture call.
 */
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters;

public class EmptyExecutionContextFilter : ICorrelationBundleFilter
{
    public bool Filter(DetailsBundle bundle)
    {
        // If the only call captured is an Execution Context Capture, then return true
        if (bundle.Traces.Count() == 1 && bundle.PrimaryTrace != null && bundle.PrimaryTrace.Calls.Count == 1)
        {
            // Reached only for a bundle with exactly one trace, a primary trace, and exactly one
            // call in it. The entry point's FunctionId is then looked up to get the method name.
            var method = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);
            
            // A missing method info, or any other single method, gives false.
            if (method != null && method.FullName == "System.Threading.ExecutionContext::Capture")
            {
                return true;
            }
        }

        return false;
    }
}
