using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public class NoUserMethodsFilter : TraceFilterBase, IBundleFilter
    {
        private const int MinimumCallLimit = 5;

        #region Public Properties

        public string Name => "No User Methods";

        #endregion

        /// <summary>
        /// Transactional bundles are accepted outright, skipping the per-trace checks.
        /// </summary>
        public override IFilterResult Accept(DetailsBundle bundle)
        {
            if (bundle.IsTransactional)
            {
                return new FilterSuccessResult();
            }

            return base.Accept(bundle);
        }

        /// <summary>
        /// Returning null passes the trace on. Only the final branch rejects it.
        /// </summary>
        public override IFilterResult Accept(ITraceDetails trace)
        {
            // If there are external calls, then we definitely are interested in this trace
            if (trace.ExternalCalls.Count > 0)
            {
                return null;
            }

            // Ignore filtering on asynchronous traces
            if (trace.ThreadingStyle != ThreadingStyle.Synchronous)
            {
                return null;
            }

            int userCalls = 0;
            bool userMethodsPresent = false;
            foreach (var call in trace.Calls)
            {
                // If there's a query call, allow it and let other filters deal with it
                if (call is ProfiledQueryCall)
                {
                    // A single query call keeps the trace, so there is no need to keep counting.
                    return null;
                }

                if (call is ProfiledMethodCall methodCall)
                {
                    userCalls++;
                    userMethodsPresent |= methodCall.Source == MethodCallSource.User;
                }
            }

            // If it's an HTTP trace, we're going to allow it based on the information being there
            if (trace is HttpTraceDetails httpTraceDetails && !string.IsNullOrEmpty(httpTraceDetails.Url))
            {
                return null;
            }

            // Example: four method calls with no User-sourced call are rejected. Six calls, or any
            // User call, keep the trace.
            if (userCalls <= MinimumCallLimit && !userMethodsPresent)
            {
                foreach (var method in trace.Methods)
                {
                    // The "::Concurrent activity" method is a synthetic node added to the call
                    // tree. Its presence keeps otherwise small traces.
                    if (method.FullName == "::Concurrent activity")
                    {
                        // We want to collect traces that Elrolix introduces to the call tree
                        return null;
                    }
                }

                return new FilterFailureResult("No user-code method calls present in trace");
            }

            return null;
        }
    }
}
