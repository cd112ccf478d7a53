/*
 * Tests two paths that feed the settings store for one API key. In the first, a live blacklist
 * worker analyses a queued trace bundle, records a method as blacklisted, writes the key's
 * blacklist file and passes the bundle on. In the second, a settings sync posts to a local HTTP
 * listener and stores the returned sampling, blacklist and custom settings, and the key's sampler
 * is rebuilt from them. Both tests share the store and blacklist writer built in the constructor
 * over one temporary directory, so what one service writes the test reads back through the other.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Elrolix.Agent.Core.Services;
using Elrolix.Agent.Core.Services.Messaging;
using Elrolix.Agent.Core.Transmitters;
using Elrolix.Common.Primitive.DateProvider;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Services;

public class BlacklistAndSettingsTests : IDisposable
{
    private const string ApiKey = "app+key=";
    /// <summary>
    /// xUnit creates a new instance for each test, so every test gets its own directory, and
    /// Dispose removes it recursively.
    /// </summary>
    private readonly string _directory = Directory.CreateTempSubdirectory("elrolix-services-").FullName;
    private readonly AgentConfiguration _configuration;
    private readonly AgentSettingsStore _store;
    private readonly BlacklistFileWriterService _writer;

    public BlacklistAndSettingsTests()
    {
        // The configuration file names one key under the identifier app, and it is written before
        // the store is created over the same directory.
        File.WriteAllText(Path.Combine(_directory, "agent-configuration.json"),
            $$"""{"ApiKeyConfiguration":[{"Identifier":"app","ApiKey":"{{ApiKey}}"}]}""");
        // The port is released once found, so nothing listens on the endpoint unless a test starts
        // a listener on it, as the settings sync test does.
        var port = TestSupport.FreePort();
        _configuration = new AgentConfiguration(new NameValueCollection
        {
            ["ApiEndpoint"] = $"http://127.0.0.1:{port}/",
            ["BlacklistDirectoryPath"] = Path.Combine(_directory, "Blacklist"),
        });
        _store = new AgentSettingsStore(new SettingsFileStore(_directory), new NullAgentLogger());
        _writer = new BlacklistFileWriterService(_configuration, NullLogger<BlacklistFileWriterService>.Instance, _store, true);
    }

    public void Dispose() => Directory.Delete(_directory, true);

    /// <summary>
    /// Reads the file at the path BlacklistUtils derives from the configuration and the key; it
    /// throws if the file was never written.
    /// </summary>
    private string BlacklistFile() => File.ReadAllText(BlacklistUtils.GetBlacklistFilePath(_configuration, ApiKey));

    /// <summary>
    /// Registers the method's info once, then adds count calls naming parent id 1, each lasting
    /// micros ticks.
    /// </summary>
    private static void AddCalls(TraceDetails trace, int functionId, string className, int count, long micros)
    {
        trace.Add(new ProfiledMethodInfo { FunctionId = functionId, ClassName = className, MethodName = "Run" });
        for (var i = 0; i < count; i++)
        {
            trace.Add(new ProfiledMethodCall { FunctionId = functionId, ParentId = 1, Duration = micros });
        }
    }

    [Fact]
    public async Task ManyQuickCallsOfOneMethodBlacklistItForTheKeyAndTheBundleIsForwarded()
    {
        // One tick per microsecond: ten calls under 100 µs match, ten slow calls or nine quick
        // ones do not.
        var trace = new TraceDetails(1, 2, 3, ApiKey) { Frequency = 1_000_000L };
        // The root call is the parent id 1 the other calls name; being a single call, it cannot
        // reach the ten-call count.
        AddCalls(trace, 1, "App.Root", 1, 5_000);
        AddCalls(trace, 2, "App.Quick", 10, 20);
        AddCalls(trace, 3, "App.Slow", 10, 100);
        AddCalls(trace, 4, "App.Rare", 9, 20);
        var analyzer = new LiveBlacklistTraceAnalyzer();
        analyzer.AddEvaluator(new MethodCallDurationEvaluator(100, 10));
        // The worker reads bundles from input and forwards them to output; each queue holds up to
        // ten bundles.
        var input = new PostProcessingQueue(10);
        var output = new PostProcessingQueue(10);
        var worker = new LiveBlacklistWorker(input, output, analyzer, new ProcessConfigurationService(_store), _store, _writer, NullLogger.Instance);
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        // The worker runs until the token is cancelled; the ten-second timeout bounds the wait if
        // no bundle ever reaches output.
        var running = worker.Execute(cancellation.Token);

        var bundle = new DetailsBundle(trace);
        input.Enqueue(bundle);
        // The assertions rely on the worker having stored the entry and written the file by the
        // time the bundle appears on output, so cancelling only after this point does not cut that
        // work short.
        await output.WaitToReadAsync(cancellation.Token);
        cancellation.Cancel();
        await running;

        // The forwarded bundle is the same instance that was enqueued.
        Assert.Same(bundle, output.Dequeue());
        var entry = Assert.Single(_store.GetConfigurationByApiKey(ApiKey).LiveBlacklists);
        Assert.Equal(("App.Quick::Run", true), (entry.ClassMethodName, entry.Enabled));
        // Only App.Quick::Run matched, so the file holds that single entry with the L prefix.
        Assert.Equal("L-App.Quick::Run", BlacklistFile());
        // The entry is saved, so it survives a reload of the settings file.
        _store.Reload();
        Assert.Single(_store.GetConfigurationByApiKey(ApiKey).LiveBlacklists);
    }

    [Fact]
    public async Task SettingsSyncStoresSamplingAndBlacklistForTheKey()
    {
        // The listener takes the configuration's endpoint, so the settings request and the sampler
        // factory's fetch both reach it.
        using var server = new HttpListener();
        server.Prefixes.Add(_configuration.ApiEndpoint);
        server.Start();
        // Serves one request and replies with settings for ApiKey: traces sampling at one per
        // bucket of ten, one URL override, a blacklist of one entry plus an empty string, and one
        // custom setting. It returns the method, path, x-apikey header and body for the
        // assertions.
        async Task<(string, string, string?, string)> Answer()
        {
            var context = await server.GetContextAsync();
            var body = await new StreamReader(context.Request.InputStream).ReadToEndAsync();
            var reply = Encoding.UTF8.GetBytes($$$"""
                {"ApplicationSettings":{"{{{ApiKey}}}":{
                  "Sampling":{"DefaultSettings":{"SampleOption":"Traces","SampleAmount":1,"SampleBucketSize":10},
                              "Overrides":[{"Type":0,"OverrideData":"{\"Url\":\"/health\"}"}]},
                  "Blacklist":["-App.Noise",""]}},
                 "CustomSettings":"AutoStatsRefresh"}
                """);
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(reply);
            context.Response.Close();
            return (context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["x-apikey"], body);
        }
        var request = Answer();
        _ = Answer(); // the fetch the sampler factory starts for a key it sees first
        var cache = new ApplicationSettingsCache();
        var managementService = new AgentManagementService(_configuration, _store, cache,
            new ElrolixApiRequestHandler(new ElrolixApiClient(NullLogger<ElrolixApiClient>.Instance, new HttpClient())),
            NullLogger<AgentManagementService>.Instance);
        var service = new ApplicationSettingsManagementService(managementService, cache, _store, _writer, _configuration,
            NullLogger<ApplicationSettingsManagementService>.Instance);
        // The key's sampler is first built from its stored configuration.
        var samplers = new DataSamplerFactory(new ProcessConfigurationService(_store), _store, service, cache,
            DateProvider.Instance, NullLogger.Instance, CancellationToken.None);
        var bundle = new DetailsBundle(new TraceDetails(1, 2, 3, ApiKey));
        // This first call builds the sampler from the stored configuration before any sync has
        // run.
        samplers.GetDataSampler(bundle);

        var (success, _) = await service.UpdateAll(CancellationToken.None);

        Assert.True(success);
        var (method, path, key, body) = await request;
        Assert.Equal(("POST", "/agent/settings", ApiKey), (method, path, key));
        Assert.Equal(ApiKey, System.Text.Json.JsonDocument.Parse(body).RootElement.GetProperty("ApiKeys")[0].GetString());
        var stored = _store.GetConfigurationByApiKey(ApiKey);
        // The test expects the reply's Traces sample option to be stored as the Simple sampling
        // method.
        Assert.Equal(DataSamplingMethod.Simple, stored.SamplingMethod);
        Assert.Equal("{\"Url\":\"/health\"}", Assert.Single(stored.SamplingOverrides).OverrideData);
        // The empty string in the reply's blacklist is not kept, so only one entry is stored and
        // written to the file.
        Assert.Equal(new[] { "-App.Noise" }, stored.UserDefinedBlacklist);
        Assert.Equal("-App.Noise", BlacklistFile());
        Assert.Equal(DataSamplingMethod.Simple, cache.GetSamplingConfiguration(ApiKey).SamplingMethod);
        // A fresh call after the sync must return a SimpleRateSampler, so the factory picks up the
        // new settings rather than reusing the sampler built before.
        Assert.IsType<SimpleRateSampler>(samplers.GetDataSampler(bundle));
        Assert.True(_configuration.HasCustomSetting("AutoStatsRefresh"));
        // A response older than the stored one is not taken.
        Assert.False(cache.Store(ApiKey, new AgentApplicationSettings(), DateTimeOffset.UtcNow.AddHours(-1)));
    }
}
