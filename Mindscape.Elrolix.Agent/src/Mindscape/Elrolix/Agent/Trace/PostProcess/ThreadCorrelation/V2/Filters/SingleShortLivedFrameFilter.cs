/*
 * Filters out a single-trace bundle whose only call lasts less than the threshold given to the
 * constructor, unless that call is a method that AutomaticRequestIdentifier treats as a request
 * marker.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.V2.Filters
{
    public class SingleShortLivedFrameFilter : ICorrelationBundleFilter
    {
        private readonly long _threshold;

        public SingleShortLivedFrameFilter(long threshold)
        {
            _threshold = threshold;
        }

        public bool Filter(DetailsBundle bundle)
        {
            // The comparison is strict: with a threshold of 100, a duration of 99 is filtered
            // while 100 is kept; the threshold is compared directly against Duration in the same
            // unit.
            if (bundle.Traces.Count() == 1
                && bundle.PrimaryTrace != null
                && bundle.PrimaryTrace.Calls.Count == 1
                && bundle.PrimaryTrace.Calls[0].Duration < _threshold)
            {
                // Keep frames whose method is a request marker method
                var call = bundle.PrimaryTrace.Calls[0] as ProfiledMethodCall;
                // A call that is not a ProfiledMethodCall has no method to check, so it is always
                // filtered.
                var method = call == null ? null : bundle.PrimaryTrace.FindMethodInfo(call.FunctionId);

                if (method != null && AutomaticRequestIdentifier.IsMarkerMethod(method.ClassName, method.MethodName))
                {
                    return false;
                }

                return true;
            }

            return false;
        }
    }
}
