/*
 * Fails traces that did nothing but sleep. A trace fails when it has no method calls at all, or
 * when it has one or two method calls and every matching method description is
 * System.Threading.Thread.Sleep. A third method call ends the check with null, so busier traces
 * always pass.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters;

public class SnowWhiteFilter : TraceFilterBase, IBundleFilter
{
    public string Name => "Snow White";

    public override IFilterResult Accept(ITraceDetails trace)
    {
        // Look for 1 or 2 methods - they are likely the idle loop methods
        var methodCallCount = 0;
        var firstMethodId = 0;
        var secondMethodId = 0;

        foreach (var call in trace.Calls)
        {
            var methodCall = call as ProfiledMethodCall;

            if (methodCall == null)
            {
                continue;
            }

            // Records the function ids of the first two method calls. They may be equal, because
            // each call counts separately even when it calls the same method.
            if (methodCallCount == 0)
            {
                firstMethodId = methodCall.FunctionId;
            }
            else if (methodCallCount == 1)
            {
                secondMethodId = methodCall.FunctionId;
            }
            else
            {
                return null;
            }

            methodCallCount++;
        }

        if (methodCallCount == 0)
        {
            return new FilterFailureResult("Trace was asleep the entire time");
        }

        foreach (var info in trace.Methods)
        {
            // Only descriptions matching a recorded id are checked. With a single call,
            // secondMethodId stays 0 and is ignored. If no description matches, the trace is still
            // treated as asleep.
            if ((info.FunctionId != firstMethodId) &&
                (methodCallCount < 2 || info.FunctionId != secondMethodId))
            {
                continue;
            }

            // We have a likely culprit. Anything other than the sleep method means the trace did work
            if (!string.Equals(info.ClassName, "System.Threading.Thread", StringComparison.Ordinal) ||
                !string.Equals(info.MethodName, "Sleep", StringComparison.Ordinal))
            {
                return null;
            }
        }

        return new FilterFailureResult("Trace was asleep the entire time");
    }
}
