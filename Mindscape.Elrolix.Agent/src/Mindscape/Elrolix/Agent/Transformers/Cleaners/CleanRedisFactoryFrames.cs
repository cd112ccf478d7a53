/*
 * Removes frames of the command and client-factory classes named by RedisBase constants, plus one
 * connection method.
 */
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Transformers.Base;

namespace Mindscape.Elrolix.Agent.Transformers.Cleaners
{
    public class CleanRedisFactoryFrames : RedisBase, ITraceTransformer
    {
        public bool Handles(MethodPair method)
        {
            // Four classes match on name alone; for the connection class, only the method named by
            // StackExchangeGetDatabaseMethodName is removed, and its other methods stay.
            return method.MethodInfo.ClassName == ServiceStackCommandClassName ||
                   method.MethodInfo.ClassName == ServiceStackClientFactoryClassName  ||
                   method.MethodInfo.ClassName == ServiceStackCacheClientFactoryClassName  ||
                   method.MethodInfo.ClassName == StackExchangeCommmandClassName ||
                   (method.MethodInfo.ClassName == StackExchangeConnectionClassName && method.MethodInfo.MethodName == StackExchangeGetDatabaseMethodName);
        }

        public void Transform(MethodPair method, ITransformerContext context)
        {
            context.Trace.Remove(method.Call);
        }
    }
}
