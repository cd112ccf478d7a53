/*
 * Renames async state-machine MoveNext frames in place, writing the outer class into ClassName and
 * the async method's name into MethodName on the call's ProfiledMethodInfo. Handles and Transform
 * both rely on IsAsyncMoveNext, and a class name that splits into fewer than two parts is left
 * unchanged.
 */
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
            // Checked again, so a direct call with any other frame changes nothing.
            if (method.IsAsyncMoveNext())
            {
                var nestedClass = method.MethodInfo;

                // A state-machine class such as "Outer+<Run>d__5" splits at the last "+<" into the
                // class "Outer" and the method "Run"; nested outer classes stay in the class name.
                var parts = nestedClass.ClassName.Split(ClassSeparators, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length >= 2)
                {
                    var split = nestedClass.ClassName.LastIndexOf("+<", StringComparison.Ordinal);
                    // A "+<" at index 0 leaves no outer class to keep, so that case goes to the
                    // fallback below.
                    var tail = split > 0 ? nestedClass.ClassName.Substring(split + 2).Split(ClassSeparators, StringSplitOptions.RemoveEmptyEntries) : new string[0];
                    if (tail.Length > 0)
                    {
                        nestedClass.ClassName = nestedClass.ClassName.Substring(0, split);
                        nestedClass.MethodName = tail[0];
                    }
                    else
                    {
                        // Fallback when there is no "+<" to split at. For example, "A<B>C" becomes
                        // class "A" and method "B".
                        nestedClass.ClassName = parts[0];
                        nestedClass.MethodName = parts[1];
                    }
                }
            }
        }
    }
}
