/*
 * Starts the whole agent in process and follows one trace from a file in the inbound folder to the
 * API. Settings reach the agent as Elrolix_-prefixed environment variables. That is why the class
 * joins the process environment collection and clears every variable in finally. An HttpListener
 * answers as the API and the cloud metadata hosts. Serve replies to the agent's polls and hands
 * the first bulk upload to a TaskCompletionSource that the test awaits. The management and debug
 * endpoints are then queried to check the running agent's id and statistics.
 */
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Elrolix.Agent.Core;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Xunit;

namespace Elrolix.Tests.EndToEnd;

/// <summary>
/// The test changes process-wide environment variables, so it shares an xUnit collection with other
/// tests that do; tests in one collection do not run in parallel.
/// </summary>
[Collection(ProcessEnvironmentCollection.Name)]
public class AgentStartTests
{
    [Fact]
    public async Task CommandsDroppedInTheInboundFolderReachTheApiAsATraceBundle()
    {
        var dir = Directory.CreateTempSubdirectory("elrolix-agent-").FullName;
        var inbound = Directory.CreateDirectory(Path.Combine(dir, "inbound")).FullName;
        // Three ports: the API listener, the management endpoint and the debug endpoint.
        int apiPort = TestSupport.FreePort(), managementPort = TestSupport.FreePort(), debugPort = TestSupport.FreePort();
        using var api = new HttpListener { Prefixes = { $"http://127.0.0.1:{apiPort}/" } };
        api.Start();
        var bulk = new TaskCompletionSource<byte[]>();
        // Serve runs unawaited alongside the rest of the test and keeps answering while the
        // listener is listening.
        _ = Serve(api, bulk);
        // Every address is on this machine: the API and metadata hosts are the listener above, and
        // every receiver listens on a free loopback port.
        var settings = new Dictionary<string, string>
        {
            ["ApiEndpoint"] = $"http://127.0.0.1:{apiPort}",
            ["AzureMetadataHost"] = $"127.0.0.1:{apiPort}",
            ["AWSMetadataHost"] = $"127.0.0.1:{apiPort}",
            ["AgentManagementListeningPort"] = managementPort.ToString(),
            ["DebugEndpoint"] = $"http://127.0.0.1:{debugPort}/",
            ["TraceUdpMulticastAddress"] = "127.0.0.1",
            ["TraceUdpListeningPort"] = TestSupport.FreePort().ToString(),
            ["TraceTcpListeningPort"] = TestSupport.FreePort().ToString(),
            ["LocalInboundTraceFolder"] = inbound,
            ["SettingsDirectoryPath"] = Path.Combine(dir, "settings"),
            ["LogDirectoryPath"] = Path.Combine(dir, "logs"),
            ["BlacklistDirectoryPath"] = Path.Combine(dir, "blacklist"),
            ["ProfilerCommandStreamFilePath"] = Path.Combine(dir, "stream"),
            ["LogErrorsToElrolix"] = "false",
        };
        // All variables are set before the app is created, so anything reading them during
        // creation or start sees the test's values.
        foreach (var (name, value) in settings)
        {
            Environment.SetEnvironmentVariable("Elrolix_" + name, value);
        }

        var app = Program.CreateApp([]);
        await app.StartAsync();
        try
        {
            // Dropping the sample file into the folder named by LocalInboundTraceFolder is what
            // starts the trace on its way to the API.
            File.Copy(TestSupport.SampleCommandsFile(), Path.Combine(inbound, "sample.commands.hr"));

            // Waits at most 30 seconds for the first bulk body, which must decompress to exactly
            // one bundle; the key and process id checked come from the sample file.
            var bundle = Assert.Single(TraceCompressionHelpers.Decompress(await bulk.Task.WaitAsync(TimeSpan.FromSeconds(30))));
            Assert.Equal("sample-api-key", bundle.ApiKey);
            Assert.Equal(4242, bundle.ProcessId);
            Assert.Contains(bundle.PrimaryTrace.Methods, m => m.MethodName == "GetOrder");
            // Tagged in the sampling stage from the system and the metadata the API host answered.
            Assert.Contains("MachineName:" + Environment.MachineName, bundle.PrimaryTrace.Tags.TagSet);
            Assert.Contains("InstanceName:test-vm", bundle.PrimaryTrace.Tags.TagSet);

            using var http = new HttpClient();
            var status = await http.GetStringAsync($"http://127.0.0.1:{managementPort}/status");
            // The agent id is read from the settings file the agent wrote, and must equal the id
            // the status endpoint reports.
            var agentId = JsonDocument.Parse(File.ReadAllText(Path.Combine(dir, "settings", "agent-configuration.json"))).RootElement.GetProperty("AgentId").GetGuid();
            Assert.Equal(agentId, JsonDocument.Parse(status).RootElement.GetProperty("agentId").GetGuid());
            // The debug service answers from the running agent.
            var stats = JsonDocument.Parse(await http.GetStringAsync($"http://127.0.0.1:{debugPort}/stats")).RootElement;
            // Exactly one trace has been processed by this point.
            Assert.Equal(1, stats.GetProperty("TraceStatistics").GetProperty("TotalProcessed").GetInt64());
            Assert.True(stats.GetProperty("EnvironmentStatistics").GetProperty("ProcessPrivateWorkingSet_HighWatermark").GetInt64() > 0);
        }
        finally
        {
            // Stopping is bounded to 30 seconds, and the environment variables are cleared even
            // when an assertion failed.
            await app.StopAsync().WaitAsync(TimeSpan.FromSeconds(30));
            foreach (var name in settings.Keys)
            {
                Environment.SetEnvironmentVariable("Elrolix_" + name, null);
            }
        }
    }

    /// <summary>
    /// Answers as the API would (an empty message list or settings object) until the listener
    /// closes; the first POST /traces/bulk body completes bulk.
    /// </summary>
    private static async Task Serve(HttpListener api, TaskCompletionSource<byte[]> bulk)
    {
        while (api.IsListening)
        {
            var context = await api.GetContextAsync();
            using var body = new MemoryStream();
            // The request body is read in full before answering; it is kept only for the bulk
            // path.
            await context.Request.InputStream.CopyToAsync(body);
            var path = context.Request.Url!.AbsolutePath;
            var answer = path switch
            {
                "/agent/messages" => "[]",
                "/agent/settings" => """{"ApplicationSettings":{},"CustomSettings":null}""",
                "/metadata/instance" => """{"compute":{"name":"test-vm"}}""",
                _ => null
            };
            // Unknown paths get 404; /traces/bulk gets 200 with no body.
            context.Response.StatusCode = answer != null || path == "/traces/bulk" ? 200 : 404;
            if (answer != null)
            {
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(answer));
            }
            context.Response.Close();
            if (path == "/traces/bulk")
            {
                // TrySetResult keeps only the first bulk body; later uploads are answered but
                // dropped.
                bulk.TrySetResult(body.ToArray());
            }
        }
    }
}
