/*
 * Tries to set the URL on HTTP trace details, returning a boolean.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Transformers.AspNetCore.UriBuilders
{
    public interface IUriBuilder
    {
        bool TryUpdateUrl(HttpTraceDetails traceDetails);
    }
}
