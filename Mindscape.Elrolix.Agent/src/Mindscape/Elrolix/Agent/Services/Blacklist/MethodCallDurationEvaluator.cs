using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;
using System.Collections.Generic;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Services.Blacklist
{
    /// <summary>
    /// Reports methods that a trace calls often and that return quickly: a method matches when at
    /// least quickMethodCounter of its calls each took less than quickMethodDurationMicroseconds.
    /// Matches are full method names (Class::Method), the form live blacklist entries are compared
    /// against.
    /// </summary>
    public class MethodCallDurationEvaluator : ILiveBlacklistEvaluator
    {
        private readonly int _quickMethodDurationMicroseconds;
        private readonly int _quickMethodCounter;

        public MethodCallDurationEvaluator(int quickMethodDurationMicroseconds, int quickMethodCounter)
        {
            _quickMethodDurationMicroseconds = quickMethodDurationMicroseconds;
            _quickMethodCounter = quickMethodCounter;
        }

        public IEnumerable<string> CollectMatches(ITraceDetails trace)
        {
            var quickCallCounts = new Dictionary<int, int>();

            foreach (var call in trace.Calls.OfType<ProfiledMethodCall>())
            {
                if (call.Removed
                    || TimeUtils.ConvertToMicroseconds(call.Duration, trace.Frequency) >= _quickMethodDurationMicroseconds)
                {
                    continue;
                }

                quickCallCounts.TryGetValue(call.FunctionId, out var count);
                quickCallCounts[call.FunctionId] = count + 1;
            }

            foreach (var pair in quickCallCounts)
            {
                if (pair.Value < _quickMethodCounter)
                {
                    continue;
                }

                // A function without method info has no name to blacklist it by.
                var methodInfo = trace.FindMethodInfo(pair.Key);
                if (methodInfo != null)
                {
                    yield return methodInfo.FullName;
                }
            }
        }
    }
}
