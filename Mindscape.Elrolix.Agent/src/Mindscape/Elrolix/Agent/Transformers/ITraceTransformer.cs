/*
 * Defines the method transformer contract and shared name constants.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers
{
    public static class Constants
    {
        /// <summary>
        /// Text form of the async state machine attribute, with a leading colon.
        /// </summary>
        public const string AsyncStateMachineAttribute = ":[AsyncStateMachine]";
        /// <summary>
        /// .ctor is the runtime name of instance constructors.
        /// </summary>
        public const string CtorMethodName = ".ctor";
    }

    public interface ITraceTransformer
    {
        bool Handles(MethodPair method);

        void Transform(MethodPair method, ITransformerContext context);
    }
}
