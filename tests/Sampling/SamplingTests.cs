/*
 * Drives a SamplingWorker end to end. Trace bundles go into the post-processing queue, and one
 * ExecuteInternal pass applies sampling for each bundle's API key. Whatever survives is drained
 * from the relay queue. Sampling settings are put straight into the settings cache, the clock is a
 * settable fake, and a fake settings service records which keys it is asked to observe.
 */
using Elrolix.Agent.Core.Queue;
using Elrolix.Common.Primitive.DateProvider;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Sampling;

public class SamplingTests
{
    private sealed class Clock : IDateProvider
    {
        public DateTime UtcNow { get; set; } = new(2025, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    /// <summary>
    /// Records each key passed to ObserveApiKey; the other calls do nothing.
    /// </summary>
    private sealed class SettingsService : IApplicationSettingsManagementService
    {
        public List<string> Observed { get; } = new();
        public void ObserveApiKey(string apiKey) => Observed.Add(apiKey);
        public Task RunAsync(TimeSpan refreshInterval, CancellationToken token) => Task.CompletedTask;
        public Task<(bool success, string message)> UpdateApplication(string apiKey, CancellationToken token) => Task.FromResult((false, ""));
        public Task<(bool success, string message)> UpdateAll(CancellationToken token) => Task.FromResult((false, ""));
    }

    private sealed class NoTags : ITraceTagger
    {
        public void TagTrace(ITraceDetails trace) { }
    }

    private readonly Clock _clock = new();
    private readonly ApplicationSettingsCache _cache = new();
    private readonly SettingsService _service = new();
    private readonly PostProcessingQueue _input = new(100);
    private readonly RelayQueue _relay = new(100);
    private readonly SamplingWorker _worker;

    public SamplingTests()
    {
        // Settings files go to a new temporary directory, so each test instance starts without any
        // persisted settings.
        var store = new AgentSettingsStore(new SettingsFileStore(Directory.CreateTempSubdirectory().FullName),
            new global::Elrolix.Agent.Common.Logging.SimpleFileLogger(NullLogger.Instance));
        var factory = new DataSamplerFactory(new ProcessConfigurationService(store), store, _service, _cache, _clock, NullLogger.Instance, CancellationToken.None);
        _worker = new SamplingWorker(_input, _relay, factory, new NoTags(), NullLogger.Instance);
    }

    /// <summary>
    /// Stores the key's settings as fetched from the API.
    /// </summary>
    private void Configure(string apiKey, SamplingOption option, int amount, int bucketSize, params SamplingOverride[] overrides)
    {
        var settings = new SamplingSettings
        {
            DefaultSettings = new SamplingDefaults { SampleOption = option, SampleAmount = amount, SampleBucketSize = bucketSize },
            Overrides = overrides.ToList()
        };
        // Store must accept the settings. This is the same cache the sampler factory was given.
        Assert.True(_cache.Store(apiKey, new AgentApplicationSettings { Sampling = settings }, DateTimeOffset.UtcNow));
    }

    /// <summary>
    /// Runs the bundles for the given URLs through the worker and returns the URLs it relayed.
    /// </summary>
    private async Task<List<string>> Sample(string apiKey, params string[] urls)
    {
        foreach (var url in urls)
        {
            // Every trace has the same ids and differs only in URL, so the relayed URLs show which
            // traces were kept.
            _input.Enqueue(new DetailsBundle(new HttpTraceDetails(1, 1, 1, apiKey) { Url = url, Verb = "GET" }));
        }
        // One pass of the worker, after which the relay queue is drained completely.
        await _worker.ExecuteInternal();
        var relayed = new List<string>();
        while (_relay.TryDequeue(out var item))
        {
            relayed.Add(((HttpTraceDetails)((DetailsBundle)item.Item).PrimaryTrace).Url);
        }
        return relayed;
    }

    [Fact]
    public async Task SimpleRateKeepsTheFirstOfEachBucketAndOverridesTakePrecedence()
    {
        Configure("k", SamplingOption.Traces, 2, 3,
            new SamplingOverride { Type = 0, OverrideData = "{\"Url\":\"/health\",\"SampleAmount\":1,\"SampleBucketSize\":1,\"SampleOption\":2}" });

        // Outside /health, two of every three traces are kept: /a and /b pass and /c is dropped,
        // for each group of three. The /health override keeps only the first of its two traces.
        Assert.Equal(new[] { "/a", "/b", "/a", "/health", "/b" }, await Sample("k", "/a", "/b", "/c", "/a", "/health", "/health", "/b", "/c"));
        // The key is observed once, even though eight traces carried it.
        Assert.Equal(new[] { "k" }, _service.Observed);

        // New settings for the key replace its samplers (and their counts).
        Configure("k", SamplingOption.Traces, 1, 2);
        // At one of every two, /a passes, /b is dropped and /c passes. This shows the count
        // restarted rather than carrying on from the earlier run.
        Assert.Equal(new[] { "/a", "/c" }, await Sample("k", "/a", "/b", "/c"));
        // Replacing the settings does not make the worker observe the key again.
        Assert.Equal(new[] { "k" }, _service.Observed);
    }

    [Fact]
    public async Task ThumbprintGivesEachUrlItsOwnAllowancePerInterval()
    {
        Configure("k", SamplingOption.Minutes, 2, 1);

        // Each URL gets two traces in the window: the third /a is dropped, while the first /b
        // still passes.
        Assert.Equal(new[] { "/a", "/a", "/b" }, await Sample("k", "/a", "/a", "/a", "/b"));

        _clock.UtcNow += TimeSpan.FromSeconds(59);
        // 59 s later the /a allowance is still used up. At 60 s it is available again for two more
        // traces.
        Assert.Empty(await Sample("k", "/a"));
        _clock.UtcNow += TimeSpan.FromSeconds(1);
        Assert.Equal(new[] { "/a", "/a" }, await Sample("k", "/a", "/a", "/a"));
    }

    [Fact]
    public async Task TracesWithoutAnyApiKeyAreAllKept()
    {
        // Traces with a null key are all relayed, and no key is observed.
        Assert.Equal(new[] { "/a", "/a", "/a" }, await Sample(null!, "/a", "/a", "/a"));
        Assert.Empty(_service.Observed);
    }
}
