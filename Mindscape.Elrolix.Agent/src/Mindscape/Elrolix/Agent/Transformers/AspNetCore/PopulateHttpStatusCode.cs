/*
 * Sets the primary HTTP trace's status code from the single argument of StatusCanHaveBody or
 * ToStatusBytes, when the call's class is in the Kestrel v1 or v2 namespace.
 */
using Mindscape.Elrolix.Agent.Transformers.Base;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore;

public class PopulateHttpStatusCode : AspNetCoreBase, ITraceTransformer
{
    public bool Handles(MethodPair method)
    {
        return (method.MethodInfo.ClassName.StartsWith(AspNetCoreVer1KestrelHttpNamespace) || method.MethodInfo.ClassName.StartsWith(AspNetCoreVer2KestrelHttpNamespace))
               && (method.MethodInfo.MethodName == "StatusCanHaveBody" || method.MethodInfo.MethodName == "ToStatusBytes");
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Requires exactly one argument holding exactly one value. The (int) cast unboxes, so the
        // value has to be a boxed int.
        if (method.Call.Arguments != null && method.Call.Arguments.Count == 1 && method.Call.Arguments[0].ValueCount == 1)
        {
            if (context.ProcessingContext.Bundle.PrimaryTrace is HttpTraceDetails httpDetails)
            {
                httpDetails.StatusCode = (int)method.Call.Arguments[0].GetValue(0);
            }
        }
    }
}
