/*
 * Returns true, marking the bundle for removal, when it holds one trace whose primary trace
 * consists of a single call rooted at ThreadPoolWorkQueue::Dispatch, that is a thread-pool
 * dispatch with no recorded work beneath it.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class SingleDispatchFilter : ICorrelationBundleFilter
    {
        public bool Filter(DetailsBundle bundle)
        {
            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 1)
            {
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading.ThreadPoolWorkQueue::Dispatch")
                {
                    return true;
                }
            }

            return false;
        }
    }
}
