/*
 * Tests that the relay worker sends queued trace bundles as one compressed package per API key,
 * and that when the API refuses a package with 413 it resends the package split in halves. The
 * listener decompresses each body, records the key and bundle count, and refuses any package
 * holding more than one bundle.
 */
using System.Collections.Specialized;
using System.Net;
using Elrolix.Agent.Core.Model;
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Transmitters;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;
using Xunit;

namespace Elrolix.Tests.Transmitters;

public class RelayWorkerTests
{
    [Fact]
    public async Task EachApiKeyGetsItsOwnPackageAndARefusedPackageIsSentAgainInHalves()
    {
        var port = TestSupport.FreePort();
        using var api = new HttpListener { Prefixes = { $"http://127.0.0.1:{port}/" } };
        api.Start();
        var received = new List<(string Key, int Bundles)>();
        _ = Task.Run(async () =>
        {
            while (true)
            {
                var context = await api.GetContextAsync();
                using var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                var bundles = TraceCompressionHelpers.Decompress(body.ToArray());
                lock (received) received.Add((context.Request.Headers["x-apikey"]!, bundles.Count));
                // The API takes one bundle per package at most.
                context.Response.StatusCode = bundles.Count > 1 ? 413 : 200;
                context.Response.Close();
            }
        });
        var queue = new RelayQueue(10);
        // Two bundles for key-a and one for key-b, so key-a's package is the one that gets
        // refused.
        foreach (var key in new[] { "key-a", "key-b", "key-a" })
        {
            await queue.EnqueueAsync((BundleTypes.Traces, new DetailsBundle(new TraceDetails(1, 1, 1, key))));
        }

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(20));
        var client = new ElrolixApiClient(NullLogger<ElrolixApiClient>.Instance, new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{port}") });
        var relay = new RelayWorker(queue, client, new AgentConfiguration(new NameValueCollection()), NullLogger.Instance).Execute(cts.Token);
        // Four requests are expected: key-a's package of two, which is refused, its two halves of
        // one bundle each, and key-b's package of one.
        while (received.Count < 4 && !cts.IsCancellationRequested)
        {
            await Task.Delay(20);
        }
        cts.Cancel();
        await relay;

        // The order asserted has key-a's package first, then its two halves, and key-b's package
        // last.
        Assert.Equal(new[] { ("key-a", 2), ("key-a", 1), ("key-a", 1), ("key-b", 1) }, received);
    }
}
