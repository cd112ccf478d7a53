/*
 * Sends one JSON request per Execute call, carrying the key in an x-apikey header, and reads the
 * JSON reply into TResponse. Non-success statuses surface as HttpRequestException, and a 403 also
 * logs the masked key. Any other failure gets the masked key added to the exception's Data before
 * it is rethrown.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Common.Logging;

namespace Elrolix.Agent.Core.Services
{
    [Obsolete(
        "This class is obsolete and will be removed in a future version. Please use ElrolixApiClient instead.")]
    public class ApiRequestHandler : IApiRequestHandler
    {
        private readonly ILogger _logger;
        private readonly HttpClient _httpClient = new HttpClient();

        private readonly JsonSerializerOptions _jsonSettings = new JsonSerializerOptions
        {
            PropertyNameCaseInsensitive = true,
            Converters = { new JsonStringEnumConverter() }
        };

        public ApiRequestHandler(ILogger logger)
        {
            _logger = logger;
        }

        public ApiRequestHandler(ILogger logger, HttpClient httpClient)
        {
            _logger = logger;
            _httpClient = httpClient;
        }

        public async Task<TResponse> Execute<TRequest, TResponse>(TRequest requestData, string apiKey,
            string apiEndpoint, string method, CancellationToken token)
        {
            HttpResponseMessage response = null;
            try
            {
                // The request uses default serializer options, unlike the case-insensitive,
                // string-enum settings used to read the reply.
                var requestBody = JsonSerializer.Serialize(requestData);
                var requestContent = new StringContent(requestBody, Encoding.UTF8, "application/json");

                _logger.LogDebug($"Sending {method} request to {apiEndpoint}");
                _logger.LogDebug($"Request body: {requestBody}");
                _logger.LogDebug($"x-apikey: {MaskApiKey(apiKey)}");
                var httpMethod = new HttpMethod(method);
                // apiKey.Trim() throws on a null key, which the general catch rethrows tagged with
                // "****".
                response = await _httpClient.SendAsync(new HttpRequestMessage(httpMethod, apiEndpoint)
                {
                    Content = requestContent,
                    Headers = { { "x-apikey", apiKey.Trim() } }
                }, token);
                response.EnsureSuccessStatusCode();

                var responseBody = await response.Content.ReadAsStreamAsync(token);
                var results = await JsonSerializer.DeserializeAsync<TResponse>(responseBody, _jsonSettings, token);

                return results;
            }
            catch (HttpRequestException ex)
            {
                // response is still null when SendAsync itself threw, so only an HTTP 403 reaches
                // the logging below; every HttpRequestException is rethrown here and skips the
                // general catch.
                if (response?.StatusCode == HttpStatusCode.Forbidden)
                {
                    _logger.Log($"Invalid API Key: \"{MaskApiKey(apiKey)}\"");
                    ex.Data.Add("Elrolix API Key", MaskApiKey(apiKey));
                    _logger.LogException(ex);
                }

                throw;
            }
            catch (Exception ex)
            {
                ex.Data.Add("Elrolix API Key", MaskApiKey(apiKey));
                throw;
            }
        }

        /// <summary>
        /// Keeps only the last four characters: "abcdefgh" becomes "****efgh"; null, empty or keys
        /// of four characters or fewer all give "****".
        /// </summary>
        private static string MaskApiKey(string apiKey)
        {
            if (string.IsNullOrEmpty(apiKey) || apiKey.Length <= 4)
            {
                return "****";
            }

            return new string('*', apiKey.Length - 4) + apiKey.Substring(apiKey.Length - 4);
        }
    }
}
