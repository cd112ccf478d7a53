/*
 * Declares a generic call that sends typed request data with a key, endpoint and method string and
 * returns a typed response.
 */
namespace Mindscape.Elrolix.Agent.Services
{
    public interface IApiRequestHandler
    {
        TResponse Execute<TRequest, TResponse>(
            TRequest requestData,
            string apiKey,
            string apiEndpoint,
            string method
        );
    }
}
