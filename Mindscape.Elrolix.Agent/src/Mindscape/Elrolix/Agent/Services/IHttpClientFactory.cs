/*
 * Supplies HttpClient instances to callers through a single GetClient method.
 */
using System.Net.Http;

namespace Mindscape.Elrolix.Agent.Services
{
    public interface IHttpClientFactory
    {
        HttpClient GetClient();
    }
}
