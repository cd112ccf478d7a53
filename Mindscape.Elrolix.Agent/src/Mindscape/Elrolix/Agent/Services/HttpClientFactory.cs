/*
 * Every GetClient call returns a new HttpClient; none is reused.
 */
using System.Net.Http;

namespace Mindscape.Elrolix.Agent.Services;

/// <inheritdoc/>
public class HttpClientFactory : IHttpClientFactory
{
    public HttpClient GetClient()
    {
        return new HttpClient();
    }
}
