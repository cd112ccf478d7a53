using System.Net.Http;
using Mindscape.Elrolix.Agent.Services.MetaData;
using Mindscape.Elrolix.Agent.Trace;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Services;

    /// <summary>
    /// Reads EC2 instance details from the metadata endpoint set as the client's BaseAddress
    /// (http://{AWSMetadataHost}/2016-09-02/meta-data/), one value per request, and keeps the last
    /// successful result for GetInfo and tag lookups.
    /// </summary>
    public class AWSInstanceMetadataService : IInstanceMetadataService, ITagPairSource
    {
        private InstanceMetadata _awsInstanceData;
        private readonly ILogger<AWSInstanceMetadataService> _logger;
        private HttpClient _httpClient;

        public AWSInstanceMetadataService(HttpClient httpClient, ILogger<AWSInstanceMetadataService> logger)
        {
            _httpClient = httpClient;
            _logger = logger;
        }

        /// <summary>
        /// Returns null until a load has succeeded, and keeps the previous data if a later load
        /// fails.
        /// </summary>
        public InstanceMetadata GetInfo()
        {
            return _awsInstanceData;
        }

        public void LoadInfo()
        {
            // Blocks the caller until the requests finish; any exception from the HTTP calls
            // reaches the caller.
            LoadInfoAsync(CancellationToken.None).GetAwaiter().GetResult();
        }

        private async Task LoadInfoAsync(CancellationToken cancellationToken)
        {
            _logger.LogDebug("Making HTTP GET to {MetadataAddress}", _httpClient.BaseAddress);

            // The instance id must be readable; without it the cached data is left untouched.
            var instanceId = await GetValueAsync("instance-id", cancellationToken).ConfigureAwait(false);
            if (instanceId == null)
            {
                return;
            }

            // The other values are optional: an instance without a public address answers 404
            // there, which leaves that field null.
            var awsInfo = new InstanceMetadata
            {
                InstanceId = instanceId,
                Name = await GetValueAsync("local-hostname", cancellationToken).ConfigureAwait(false),
                PublicIpAddress = await GetValueAsync("public-ipv4", cancellationToken).ConfigureAwait(false),
                PrivateIpAddress = await GetValueAsync("local-ipv4", cancellationToken).ConfigureAwait(false),
                Location = await GetValueAsync("placement/availability-zone", cancellationToken).ConfigureAwait(false)
            };

            _logger.LogDebug("Loaded AWS metadata");

            _awsInstanceData = awsInfo;
        }

        private async Task<string> GetValueAsync(string path, CancellationToken cancellationToken)
        {
            using var result = await _httpClient.GetAsync(path, cancellationToken).ConfigureAwait(false);

            if (!result.IsSuccessStatusCode)
            {
                _logger.LogDebug("Failed to retrieve AWS metadata {MetadataPath}: {StatusCode}", path, result.StatusCode);
                return null;
            }

            return (await result.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false)).Trim();
        }

        public IDictionary<string, string> GetTagPairs(int processId)
        {
            var info = GetInfo();

            // An empty dictionary is returned before the first successful load, so callers never
            // receive null.
            return info?.GetTagPairs(processId) ?? new Dictionary<string, string>();
        }
    }
