/*
 * Handles picks methods by their profiled info; UpdateDetails takes HTTP trace details and a
 * method pair.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails
{
    public interface IHttpDetailsTransformer
    {
        bool Handles(ProfiledMethodInfo methodInfo );

        void UpdateDetails(HttpTraceDetails details, MethodPair method);
    }
}
