/*
 * Rejects small synchronous traces made up only of ASP.NET methods. Traces with more than five
 * calls, a non-synchronous threading style or no ProfiledMethodCall get null, meaning no verdict.
 * Otherwise each method call's FunctionId is resolved through FindMethodInfo, and if every name
 * passes AspNetMethodNames.IsAspNetMethodName, a failure result is returned.
 */
using System;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public class AspNetOnlyFilter : TraceFilterBase, IBundleFilter
    {
        #region Public Properties

        public string Name => "ASP.NET Only";

        #endregion

        public override IFilterResult Accept(ITraceDetails trace)
        {
            if (trace.Calls.Count > 5)
            {
                return null;
            }
            if (trace.ThreadingStyle != ThreadingStyle.Synchronous)
            {
                return null;
            }

            var pmcs = trace.Calls.OfType<ProfiledMethodCall>();
            // All() is true on an empty sequence, so without this check a trace with no method
            // calls would be rejected.
            if (pmcs.Count() == 0)
            {
                return null;
            }

            var answer = pmcs
                .Select(c => trace.FindMethodInfo(c.FunctionId))
                .All(m => AspNetMethodNames.IsAspNetMethodName(m.MethodName));

            if (answer)
            {
                return new FilterFailureResult("Trace was only ASP.NET");
            }

            return null;
        }
    }
}
