/*
 * Handles calls on classes whose name starts with "c__DisplayClass". Calls shorter than 5000
 * microseconds are removed. Longer calls are kept, with that prefix renamed to
 * "AnonymousClosure_".
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners;

public class CleanClosureFrames : ITraceTransformer
{
    private const int MinimumExecutionTimeInMicros = 5000;

    public bool Handles(MethodPair method)
    {
        return method.MethodInfo.ClassName.StartsWith("c__DisplayClass");
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // The raw duration is converted with the trace's frequency. A call of exactly 5000
        // microseconds is kept.
        var micros = TimeUtils.ConvertToMicroseconds(method.Call.Duration, context.Trace.Frequency);
        if (micros < MinimumExecutionTimeInMicros)
        {
            context.Trace.Remove(method.Call);
            return;
        }
        // Replace renames every occurrence, for example "c__DisplayClass3_0" becomes
        // "AnonymousClosure_3_0".
        method.MethodInfo.ClassName = method.MethodInfo.ClassName.Replace("c__DisplayClass", "AnonymousClosure_");
    }
}
