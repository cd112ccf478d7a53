using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    /**
     * Elrolix client work is ignored since its profiled for every method
     * this will reduce presentation noise.
     */
    public class CleanElrolix4NetCalls : Elrolix4NetCallBase, ITraceTransformer
    {
        /// <summary>
        /// Only the outermost Send or SendInBackground survives, retagged as a Elrolix call; a
        /// nested call of the same name and every other client frame are removed.
        /// </summary>
        public void Transform(MethodPair method, ITransformerContext context)
        {
            if (method.MethodInfo.MethodName == "Send" || method.MethodInfo.MethodName == "SendInBackground")
            {
                var methodPair = context.GetById(method.Call.ParentId);
                // A missing parent counts as outermost, so the call is kept.
                if (methodPair == null || methodPair.MethodInfo.MethodName != method.MethodInfo.MethodName)
                {
                    method.Call.Source = MethodCallSource.Elrolix;
                    return;
                }
            }

            context.Trace.Remove(method.Call);
        }
    }
}
