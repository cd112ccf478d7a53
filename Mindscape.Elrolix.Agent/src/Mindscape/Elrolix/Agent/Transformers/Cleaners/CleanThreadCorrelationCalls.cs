/*
 * Removes threading and compiler-services runtime frames from the trace, with exceptions for
 * sleeps, root calls and hooks.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanThreadCorrelationCalls : AspNetCoreBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // System.Threading. frames are kept when the method is Sleep, when ParentId is 0, or
            // when a hook reported them; for example, a hooked Task.Run stays.
            if (method.MethodInfo.ClassName.StartsWith("System.Threading.") &&
                method.MethodInfo.MethodName != "Sleep" &&
                method.Call.ParentId > 0 &&
                method.Call.Source != MethodCallSource.Hook)
            {
                return true;
            }

            // Any System.Runtime.CompilerServices. frame goes, whatever its source or parent.
            if (method.MethodInfo.ClassName.StartsWith("System.Runtime.CompilerServices."))
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
