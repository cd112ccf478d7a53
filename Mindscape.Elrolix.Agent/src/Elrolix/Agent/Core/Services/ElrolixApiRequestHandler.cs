/*
 * Sends a typed request through the API client and returns its typed response. It picks Post or
 * Put from the method string and turns a null response into an exception.
 */
using Elrolix.Agent.Core.Transmitters;

namespace Elrolix.Agent.Core.Services;

public class ElrolixApiRequestHandler : IApiRequestHandler
{
    private readonly ElrolixApiClient _elrolixApiClient;

    public ElrolixApiRequestHandler(ElrolixApiClient elrolixApiClient)
    {
        _elrolixApiClient = elrolixApiClient;
    }

    /// <inheritdoc />
    public async Task<TResponse> Execute<TRequest, TResponse>(
        TRequest requestData,
        string apiKey,
        string apiEndpoint,
        string method,
        CancellationToken token)
    {
        // The match is exact and case-sensitive. "post", "GET" or any other string throws
        // NotSupportedException before any request is sent.
        var handlerResult = method switch
        {
            "POST" => await _elrolixApiClient.Post<TRequest, TResponse>(apiKey, apiEndpoint, requestData, token),
            "PUT" => await _elrolixApiClient.Put<TRequest, TResponse>(apiKey, apiEndpoint, requestData, token),
            _ => throw new NotSupportedException($"HTTP method '{method}' is not supported.")
        };

        // Callers therefore never receive null. An empty response from either verb surfaces as
        // InvalidOperationException, and the message names the method and endpoint.
        return handlerResult ?? throw new InvalidOperationException($"No response was returned from {method} {apiEndpoint}.");
    }
}
