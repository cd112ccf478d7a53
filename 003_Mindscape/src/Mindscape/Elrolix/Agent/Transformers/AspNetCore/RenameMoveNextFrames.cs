using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore
{
    using System;

    public class RenameMoveNextFrames : ITraceTransformer
    {
        private static readonly char[] ClassSeparators = new char[] { '+', '<', '>' };

        public bool Handles(MethodPair method)
        {
            return method.IsAsyncMoveNext();
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            if (method.IsAsyncMoveNext())
            {
                var nestedClass = method.MethodInfo;

                // A state-machine class such as "Outer+<Run>d__5" splits into "Outer", "Run",
                // "d__5"; the first two become class and method.
                var parts = nestedClass.ClassName.Split(ClassSeparators, StringSplitOptions.RemoveEmptyEntries);
                // Names with fewer than two parts are left unchanged.
                if (parts.Length >= 2)
                {
                    nestedClass.ClassName = parts[0];
                    nestedClass.MethodName = parts[1];
                }
            }
        }
    }
}
