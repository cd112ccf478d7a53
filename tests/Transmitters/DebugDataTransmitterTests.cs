/*
 * Tests that the debug data transmitter, once enabled with one flag set, refuses a package of an
 * unset flag. For the set flag it first POSTs an upload request under the default API key, then
 * PUTs the package bytes to the URL given in the reply. A background loop on a loopback listener
 * records every request and answers each POST with an upload URL on that same listener.
 */
using System.Net;
using System.Text;
using Elrolix.Agent.Core.Transmitters;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Xunit;

namespace Elrolix.Tests.Transmitters;

public class DebugDataTransmitterTests
{
    [Fact]
    public async Task OnceEnabledAPackageOfASetFlagIsUploadedToTheUrlTheApiGivesAndOneOfAnUnsetFlagIsNot()
    {
        var port = TestSupport.FreePort();
        using var api = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        api.Start();
        var requests = new List<(string Method, string Path, string? ApiKey, byte[] Body)>();
        var uploaded = new TaskCompletionSource();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await api.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                // The list is locked because the listener loop and the assertions run on different
                // threads.
                lock (requests) requests.Add((context.Request.HttpMethod, context.Request.Url!.AbsolutePath, context.Request.Headers["x-apikey"], body.ToArray()));
                if (context.Request.HttpMethod == "POST")
                {
                    context.Response.ContentType = "application/json";
                    await context.Response.OutputStream.WriteAsync(Encoding.UTF8.GetBytes($$"""{"UploadUrl":"http://127.0.0.1:{{port}}/upload","ApplicationId":3}"""));
                }
                context.Response.Close();
                // The signal is set only after the PUT's response is closed, so the test resumes
                // once the upload is complete.
                if (context.Request.HttpMethod == "PUT") uploaded.TrySetResult();
            }
        });
        // Joined as the agent joins it: the API client on ApiEndpoint, initialised with the settings
        // store and run by AgentManagementWorker, enabled by AgentHost on the DebugDataEnable custom setting.
        var store = new AgentSettingsStore(new SettingsFileStore(Directory.CreateTempSubdirectory().FullName), new NullAgentLogger())
        {
            // The default key is the one sent as the x-apikey header of the upload request.
            DefaultApiKey = "test-key"
        };
        var transmitter = new DebugDataTransmitter(NullLogger<DebugDataTransmitter>.Instance,
            new ElrolixApiClient(NullLogger<ElrolixApiClient>.Instance, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") }));
        transmitter.Initialize(store);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        _ = transmitter.RunAsync(cts.Token);
        transmitter.Enable();
        transmitter.EnableDebugFlag(DebugDataFlag.NetCore_UnsolvedData);

        // InvalidData was never enabled, so the package is refused and nothing is sent; the count
        // of two requests below confirms this.
        Assert.False(transmitter.DeliverDebugPackage(DebugDataFlag.InvalidData, "invalid.bundle", [9]));
        Assert.True(transmitter.DeliverDebugPackage(DebugDataFlag.NetCore_UnsolvedData, "flow-1.unsolved.flow", [1, 2, 3]));
        await uploaded.Task.WaitAsync(cts.Token);

        lock (requests)
        {
            Assert.Equal(2, requests.Count);
            Assert.Equal(("POST", "/traces/diagnostics-upload-request", "test-key"), (requests[0].Method, requests[0].Path, requests[0].ApiKey));
            // The upload request names the package as the agent id, in N format (32 hex digits
            // without hyphens), a slash, then the file name.
            Assert.Contains($"\"{store.AgentId:N}/flow-1.unsolved.flow\"", Encoding.UTF8.GetString(requests[0].Body));
            Assert.Equal(("PUT", "/upload"), (requests[1].Method, requests[1].Path));
            Assert.Equal(new byte[] { 1, 2, 3 }, requests[1].Body);
        }
    }
}
