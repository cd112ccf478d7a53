/*
 * Rewrites calls that the async state machine check selects. Calls on classes whose name starts
 * with "System." are removed outright. For other calls, the trailing marker is cut off the method
 * name, "await " is put in front, and the call is tagged as an ASP.NET Core async source.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners;

public class CleanAsyncStateMachine : ITraceTransformer
{
    public bool Handles(MethodPair method)
    {
        return method.IsAsyncStateMachineAttributeMethod(true);
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        if (method.MethodInfo.ClassName.StartsWith("System."))
        {
            context.Trace.Remove(method.Call);
            return;
        }

        // The cut removes as many characters as ":[AsyncStateMachine]" has, which is 20, without
        // checking that the name ends with it. For example, "Run:[AsyncStateMachine]" has 23
        // characters, so 23 − 20 = 3 and the name becomes "await Run". A name of 20 characters or
        // fewer is left as it is, and its source is not changed.
        var remainingLength = method.MethodInfo.MethodName.Length - ":[AsyncStateMachine]".Length;

        if (remainingLength <= 0)
        {
            return;
        }

        try
        {
            method.Call.Source = MethodCallSource.AspNetCoreAsync;
            method.MethodInfo.MethodName = "await " + method.MethodInfo.MethodName.Substring(0, remainingLength);
        }
        catch (ArgumentOutOfRangeException e)
        {
            throw new InvalidOperationException($"Length mismatch, expected new length to be {remainingLength} for {method.MethodInfo.MethodName}", e);
        }
    }
}
