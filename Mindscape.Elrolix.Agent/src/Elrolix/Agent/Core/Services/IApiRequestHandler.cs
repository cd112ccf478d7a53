/*
 * Sends a typed request to an API endpoint with a key and method, returning a possibly null typed
 * reply.
 */
namespace Elrolix.Agent.Core.Services
{
    public interface IApiRequestHandler
    {
        Task<TResponse?> Execute<TRequest, TResponse>(TRequest requestData, string apiKey, string apiEndpoint, string method, CancellationToken token);
    }
}
