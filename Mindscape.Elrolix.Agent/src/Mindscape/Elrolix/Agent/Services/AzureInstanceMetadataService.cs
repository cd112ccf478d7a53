/*
 * Fetches a JSON document from the HttpClient's base address and keeps the instance id, name,
 * location, resource group and the first interface's first public and private IPv4 addresses as
 * one InstanceMetadata. LoadInfo must run before GetInfo or GetTagPairs have anything to return.
 * Until a load succeeds, the cached value is null and GetTagPairs yields an empty dictionary.
 */
using System.Net.Http;
using System.Net.Http.Json;
using Mindscape.Elrolix.Agent.Services.MetaData;
using Mindscape.Elrolix.Agent.Trace;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Mindscape.Elrolix.Agent.Services;

    public class AzureInstanceMetadataService : IInstanceMetadataService, ITagPairSource
    {
        /// <summary>
        /// Null until a load gets a success status and parses the body. Each load builds a fresh
        /// object and assigns it here whole.
        /// </summary>
        private InstanceMetadata _azureInstanceData;
        private readonly ILogger<AzureInstanceMetadataService> _logger;
        private HttpClient _httpClient;

        public AzureInstanceMetadataService(HttpClient httpClient, ILogger<AzureInstanceMetadataService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        public InstanceMetadata GetInfo()
        {
            return _azureInstanceData;
        }

        public void LoadInfo()
        {
            // Blocks the calling thread on the async load with no way to cancel. Exceptions from
            // the HTTP call or the JSON parse propagate to the caller unwrapped.
            LoadInfoAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        private async Task LoadInfoAsync(CancellationToken cancellationToken)
        {
            var azureInfo = new InstanceMetadata();

            _logger.LogDebug("Making HTTP GET to {MetadataAddress}", _httpClient.BaseAddress);

            // An empty request URI leaves RequestUri null, so HttpClient sends the request to its
            // BaseAddress unchanged.
            using var msg = new HttpRequestMessage(HttpMethod.Get, string.Empty);

            using var result = await _httpClient.SendAsync(msg, cancellationToken).ConfigureAwait(false);

            // A non-success status returns before the cache is assigned, so the result of an
            // earlier successful load stays in place.
            if (!result.IsSuccessStatusCode)
            {
                _logger.LogWarning("Failed to retrieve Azure metadata: {StatusCode}", result.StatusCode);
                return;
            }

            var deserializer = new JsonSerializer();

            await using (Stream stream =
                         await result.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false))
            {
                using (var streamReader = new StreamReader(stream))
                {
                    using (var reader = new JsonTextReader(streamReader))
                    {
                        _logger.LogDebug("Going to deserialise Azure data");

                        var azureResult = deserializer.Deserialize<JObject>(reader);

                        _logger.LogDebug("Going to load Azure metadata");

                        // SelectToken returns null for a missing path or an out-of-range array
                        // index, and the null-conditional then stores null. For example, a body
                        // with no publicIpAddress under the first interface leaves PublicIpAddress
                        // null instead of throwing.
                        azureInfo.InstanceId = azureResult.SelectToken("compute.vmId")?.ToString();
                        azureInfo.Name = azureResult.SelectToken("compute.name")?.ToString();

                        azureInfo.PublicIpAddress = azureResult
                            .SelectToken("network.interface[0].ipv4.ipAddress[0].publicIpAddress")?.ToString();
                        azureInfo.PrivateIpAddress = azureResult
                            .SelectToken("network.interface[0].ipv4.ipAddress[0].privateIpAddress")?.ToString();

                        azureInfo.Location = azureResult.SelectToken("compute.location")?.ToString();
                        azureInfo.ResourceGroupName = azureResult.SelectToken("compute.resourceGroupName")?.ToString();
                        
                        _logger.LogDebug("Loaded Azure metadata");

                        // The object is assigned only after every field is filled, so GetInfo
                        // never returns a partly populated result.
                        _azureInstanceData = azureInfo;

                    }
                }
            }
        }

        public IDictionary<string, string> GetTagPairs(int processId)
        {
            var info = GetInfo();

            // Before any successful load, info is null, so the caller gets a new empty dictionary
            // rather than null.
            return info?.GetTagPairs(processId) ?? new Dictionary<string, string>();
        }
    }
