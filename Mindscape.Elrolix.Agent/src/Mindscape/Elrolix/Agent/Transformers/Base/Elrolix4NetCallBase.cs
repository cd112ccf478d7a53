/*
 * Gives transformers for Elrolix4Net client calls shared class-name constants and a default
 * Handles test.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    /// <summary>
    /// Base class for transformers that handle Elrolix4Net client calls.
    /// </summary>
    public abstract class Elrolix4NetCallBase 
    {
        internal const string Elrolix4NetNamespace = "Mindscape.Elrolix4Net.";
        internal const string Elrolix4NetClientClassName = "Mindscape.Elrolix4Net.ElrolixClientBase";
        internal const string Elrolix4NetBuilderClassName = "Mindscape.Elrolix4Net.ElrolixMessageBuilder";
        internal const string Elrolix4NetIdentifierClassName = "Mindscape.Elrolix4Net.Messages.ElrolixIdentifierMessage";

        /// <summary>
        /// Claims every frame whose class name begins with the namespace prefix. The comparison is
        /// ordinal, so the match is case-sensitive and culture-independent; derived classes can
        /// override this to narrow it.
        /// </summary>
        public virtual bool Handles(MethodPair method)
        {
            return method.MethodInfo.ClassName.StartsWith(Elrolix4NetNamespace, System.StringComparison.Ordinal);
        }
    }
}
