/*
 * Recognises a bundle that is only a timer callback firing with nothing beneath it, returning true
 * so it can be filtered out. A single-trace bundle matches when its primary trace is rooted at
 * TimerQueueTimer::CallCallback and has either one call, or two calls where the root's first child
 * is a method call to ExecutionContext::RunInternal.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class EmptyTimerCallbackFilter : ICorrelationBundleFilter
    {
        public bool Filter(DetailsBundle bundle)
        {
            // We filter out synthesised Timer Callbacks if we believe we have a complete understanding of the call stack below this and we consider it to be non-interesting

            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 1)
            {
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading.TimerQueueTimer::CallCallback")
                {
                    return true;
                }
            }

            // The two blocks are exclusive by call count, so at most one can return true.
            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 2)
            {
                var rootMethod = bundle.PrimaryTrace.FindMethodInfo(bundle.PrimaryTrace.EntryPoint.FunctionId);

                if (rootMethod != null && rootMethod.FullName == "System.Threading.TimerQueueTimer::CallCallback")
                {
                    // Only the first child is examined; a child that is not a ProfiledMethodCall
                    // becomes null and the match fails.
                    var childMethodCall = bundle.PrimaryTrace.GetChildrenByParentId(bundle.PrimaryTrace.EntryPoint.Id).First() as ProfiledMethodCall;

                    if (childMethodCall != null)
                    {
                        var childMethod = bundle.PrimaryTrace.FindMethodInfo(childMethodCall.FunctionId);

                        if (childMethod != null && childMethod.FullName == "System.Threading.ExecutionContext::RunInternal")
                        {
                            return true;
                        }
                    }
                }
            }

            // Any other count, root or child keeps the bundle.
            return false;
        }
    }
}
