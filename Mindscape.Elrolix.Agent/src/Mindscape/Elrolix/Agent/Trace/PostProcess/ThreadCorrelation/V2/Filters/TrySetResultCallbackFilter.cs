/*
 * Returns true for a single-trace bundle whose primary trace has exactly nine calls and is rooted
 * at TaskCompletionSource`1::TrySetResult.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class TrySetResultCallbackFilter : ICorrelationBundleFilter
    {
        // This is a commonly occurring standalone callback that in general is not interesting
        public bool Filter(DetailsBundle bundle)
        {
            // Only the count and the root are checked, so any nine-call tree under that root
            // matches, while eight or ten calls keep the bundle.
            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 9)
            {
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading.Tasks.TaskCompletionSource`1::TrySetResult")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
