using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    /// <summary>
    /// Removes Kestrel socket listener and connection frames by exact class name.
    /// </summary>
    public class CleanUnwantedSystemStateMachines : ITraceTransformer
    {
        // Check if a class is a s system state machine called by a user defined async method
        public bool Handles(MethodPair method)
        {
            if (BlacklistedStateMachineClasses.Contains(method.MethodInfo.ClassName))
            {
                return true;
            }

            return false;
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }

        // A list of helper classes and state machines called by the user
        // code that we want to filter to reduce noise in traces.
        private static List<string> BlacklistedStateMachineClasses = new List<string>
        {
            // Microsoft.AspNetCore
            "Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets.SocketConnectionListener",
            "Microsoft.AspNetCore.Server.Kestrel.Transport.Sockets.Internal.SocketConnection"
        };
    }
}
