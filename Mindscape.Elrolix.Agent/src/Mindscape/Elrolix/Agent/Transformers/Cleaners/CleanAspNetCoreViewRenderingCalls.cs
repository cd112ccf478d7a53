/*
 * Removes from the trace every call whose class name exactly equals the ASP.NET Core paged
 * buffered text writer. Handles selects these calls and Transform removes them with no further
 * checks.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners;

public class CleanAspNetCoreViewRenderingCalls : ITraceTransformer
{
    internal const string BufferReadClassName = "Microsoft.AspNetCore.Mvc.ViewFeatures.Buffers.PagedBufferedTextWriter";

    public bool Handles(MethodPair method)
    {
        return method.MethodInfo.ClassName == BufferReadClassName;
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        context.Trace.Remove(method.Call);
    }
}
