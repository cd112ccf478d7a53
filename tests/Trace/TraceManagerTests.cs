/*
 * Tests TraceManager, which reads command packets from an inbound queue, builds traces per process
 * and thread, and hands finished bundles to a strategy manager. CreateManager connects the manager
 * to the test's queue, to a recorder that keeps every delivered bundle, to a clock the test can
 * set, and to a settings store in a fresh temporary directory. Feed enqueues packets and then runs
 * one processing pass. Packets come either from the sample command file or from CommandBytes, and
 * reach the queue directly or through a TcpReceiver. The tests cover delivery, batch ordering, TCP
 * framing and replies, frequency updates, late method names and termination limits.
 */
using System.Collections.Specialized;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using Elrolix.Agent.Common.ProfilerConfiguration;
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Receivers;
using Elrolix.Common.Primitive.DateProvider;
using Elrolix.Tests.Model;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Trace;

public class TraceManagerTests
{
    /// <summary>
    /// Add does nothing. Deliver records each bundle and reports success, so tests read Delivered
    /// in the order bundles were handed over.
    /// </summary>
    private sealed class RecordingStrategyManager : IPostProcessingStrategyManager
    {
        public List<DetailsBundle> Delivered { get; } = new();
        public void Add(PostProcessingStrategy strategy) { }
        public bool Deliver(DetailsBundle bundle) { Delivered.Add(bundle); return true; }
    }

    /// <summary>
    /// Starts at the real time. Tests move UtcNow forward to go past a duration limit without
    /// waiting.
    /// </summary>
    private sealed class Clock : IDateProvider
    {
        public DateTime UtcNow { get; set; } = DateTime.UtcNow;
    }

    /// <summary>
    /// xUnit creates a new class instance for each test, so every test starts with an empty queue
    /// and an empty delivery list.
    /// </summary>
    private readonly InboundTraceQueue _queue = new();
    private readonly RecordingStrategyManager _delivered = new();
    private readonly Clock _clock = new();

    /// <summary>
    /// With no settings given, the configuration is built from an empty collection.
    /// </summary>
    private TraceManager CreateManager(NameValueCollection? settings = null)
    {
        var store = new AgentSettingsStore(new SettingsFileStore(Directory.CreateTempSubdirectory().FullName),
            new global::Elrolix.Agent.Common.Logging.SimpleFileLogger(NullLogger.Instance));
        return new TraceManager(NullLogger.Instance, _queue, _delivered, new ProcessConfigurationService(store), _clock,
            new AgentConfiguration(settings ?? new NameValueCollection()),
            new ProfiledApplicationMonitor(NullLogger<ProfiledApplicationMonitor>.Instance), CancellationToken.None);
    }

    /// <summary>
    /// All packets are queued before a single ExecuteOnce, so one Feed is handled as one pass.
    /// TryEnqueue's result is not checked.
    /// </summary>
    private void Feed(TraceManager manager, params byte[][] packets)
    {
        foreach (var packet in packets)
        {
            _queue.TryEnqueue(packet);
        }
        manager.ExecuteOnce();
    }

    /// <summary>
    /// The commands of tests/data/sample.commands.hr: process setup (7), then one request on thread 17 (8).
    /// </summary>
    private static byte[][] SampleCommands()
    {
        // Only lines starting with '┌' carry a command. The rest of such a line is a JSON array of
        // ints, and each int is cast to one byte.
        return File.ReadLines(TestSupport.SampleCommandsFile())
            .Where(line => line.StartsWith('┌'))
            .Select(line => JsonSerializer.Deserialize<int[]>(line[1..])!.Select(b => (byte)b).ToArray())
            .ToArray();
    }

    /// <summary>
    /// Checks every part of the sample request: verb, path, status, API key, process type, a
    /// frequency of 10,000,000, the two calls 101 and 102 with 102 named, the one SQL query and the
    /// finalized flag.
    /// </summary>
    private static void AssertSampleRequest(DetailsBundle bundle)
    {
        var trace = Assert.IsType<HttpTraceDetails>(bundle.PrimaryTrace);
        Assert.Equal(("GET", "/api/orders/42", 200, "sample-api-key"), (trace.Verb, trace.Url, trace.StatusCode, trace.ApiKey));
        Assert.Equal(ProcessType.DotNetCore, bundle.ProcessType);
        Assert.Equal(10_000_000L, (long)trace.Frequency);
        Assert.Equal(new[] { 101, 102 }, trace.Calls.OfType<ProfiledMethodCall>().Select(c => c.FunctionId));
        Assert.Equal("Shop.Api.Data.OrderRepository::Load", trace.Methods.Single(m => m.FunctionId == 102).FullName);
        Assert.Contains("FROM Orders", Assert.Single(trace.Queries).CommandText);
        Assert.True(trace.Finalized);
    }

    [Fact]
    public void SingleCommandsBuildOneTraceDeliveredWhenItsRootCallEnds()
    {
        var manager = CreateManager();
        var commands = SampleCommands();

        // Everything except the last three commands leaves the root call open, so nothing is
        // delivered yet.
        Feed(manager, commands[..^3]);
        Assert.Empty(_delivered.Delivered);
        Feed(manager, commands[^3..]);

        AssertSampleRequest(Assert.Single(_delivered.Delivered));
        // All 15 commands are parsed (7 setup and 8 for the request), one trace is processed and
        // function 102 is counted once for process 4242.
        Assert.Equal((15L, 1L, 1), (manager.CommandsParsed, manager.TracesProcessed, manager.FunctionCounters[4242][102]));
    }

    [Fact]
    public void BatchesAreAppliedInCounterOrder()
    {
        var manager = CreateManager();
        var commands = SampleCommands();
        // The batches get counters 1, 2 and 3 for process 4242. Batch 3 is fed before batch 2, so
        // it has to wait until the gap is filled.
        var setup = CommandParserTests.Batch(4242, 1, commands[..7]);
        var requestStart = CommandParserTests.Batch(4242, 2, commands[7..11]);
        var requestEnd = CommandParserTests.Batch(4242, 3, commands[11..]);

        // Once batch 2 arrives, both pending batches are applied in counter order and the same
        // request is delivered.
        Feed(manager, setup, requestEnd);
        Assert.Empty(_delivered.Delivered);
        Feed(manager, requestStart);

        AssertSampleRequest(Assert.Single(_delivered.Delivered));
    }

    [Fact]
    public async Task CommandsSplitAcrossTcpReadsBuildTheTrace()
    {
        var manager = CreateManager();
        var commands = SampleCommands();
        var port = TestSupport.FreePort();
        using var stop = new CancellationTokenSource();
        // The receiver's handler only enqueues each payload on the shared queue and returns an
        // empty acknowledgement.
        var listening = new TcpReceiver(NullLogger<TcpReceiver>.Instance).Listen(new TcpReceiver.TcpConfig { ListeningPort = port },
            (payload, _) => { _queue.Enqueue(payload); return Acknowledgement.EmptyAcknowledgmentTask; }, stop.Token);

        // NoDelay sends each small write straight away, so the receiver really sees a one-byte
        // read followed by the rest of the command.
        using (var client = new TcpClient { NoDelay = true })
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            var stream = client.GetStream();
            // A batch over 255 bytes, then each command's first byte on its own.
            await stream.WriteAsync(CommandParserTests.Batch(4242, 1, commands[..7]));
            foreach (var command in commands[7..])
            {
                await Task.Delay(50);
                await stream.WriteAsync(command.AsMemory(0, 1));
                await Task.Delay(50);
                await stream.WriteAsync(command.AsMemory(1));
            }
        }
        // Waits for 9 payloads, the batch plus the eight request commands, giving up after 100
        // polls of 50 ms, about five seconds.
        for (var wait = 0; wait < 100 && _queue.Count < 9; wait++)
        {
            await Task.Delay(50);
        }
        // The listener is stopped and awaited before ExecuteOnce, so every received payload is
        // already queued when the manager runs.
        stop.Cancel();
        await listening;
        manager.ExecuteOnce();

        AssertSampleRequest(Assert.Single(_delivered.Delivered));
    }

    [Fact]
    public async Task ATcpAcknowledgementIsWrittenBackAsUtf8()
    {
        var port = TestSupport.FreePort();
        using var stop = new CancellationTokenSource();
        var listening = new TcpReceiver(NullLogger<TcpReceiver>.Instance).Listen(new TcpReceiver.TcpConfig { ListeningPort = port },
            (_, _) => Task.FromResult<Acknowledgement?>(new Acknowledgement("reçu")), stop.Token);

        using (var client = new TcpClient())
        {
            await client.ConnectAsync(IPAddress.Loopback, port);
            await client.GetStream().WriteAsync(SampleCommands()[0]);
            var reply = new byte[16];
            // The read is bounded at ten seconds, so a missing reply fails the test instead of
            // hanging it.
            var read = await client.GetStream().ReadAsync(reply).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("reçu", System.Text.Encoding.UTF8.GetString(reply, 0, read));
        }
        stop.Cancel();
        await listening;
    }

    [Fact]
    public void AFrequencyUpdateReachesOnlyTheTracesOfItsOwnProcess()
    {
        var manager = CreateManager();
        byte[] Type(int process) => new CommandBytes(CommandType.PROCESS_TYPE, process).Str(".NET CORE 8.0.1").Str("DOTNET_CORE").Str("key").Bytes();
        byte[] Frequency(int process, ulong ticks) => new CommandBytes(CommandType.PROCESS_FREQUENCY, process, 1).U64(ticks).Bytes();
        byte[] Begin(int process) => new CommandBytes(CommandType.BEGIN_CALL, process, 1).I32(10).U64(1).U64(0).U16(0).Bytes();
        byte[] End(int process) => new CommandBytes(CommandType.END_CALL, process, 1, 2000).I32(10).U8(0).Bytes();

        // Both processes start at 1,000,000. Process 9 is changed to 4,000,000 after its call has
        // begun. Its delivered trace must carry the new value while process 8's keeps the old one.
        Feed(manager, Type(8), Type(9), Frequency(8, 1_000_000), Frequency(9, 1_000_000), Begin(8), Begin(9),
            Frequency(9, 4_000_000), End(8), End(9));

        Assert.Equal(new[] { (8, 1_000_000L), (9, 4_000_000L) },
            _delivered.Delivered.Select(b => (b.ProcessId, (long)b.PrimaryTrace.Frequency)).OrderBy(t => t.ProcessId));
    }

    [Fact]
    public void AMethodReportedAfterItsFirstCallIsStillNamedInTheTrace()
    {
        var manager = CreateManager();
        byte[] Begin() => new CommandBytes(CommandType.BEGIN_CALL, 9, 1).I32(10).U64(1).U64(0).U16(0).Bytes();
        byte[] End() => new CommandBytes(CommandType.END_CALL, 9, 1, 2000).I32(10).U8(0).Bytes();

        // Function 10 is begun once before its SET_INFO arrives and once after. The delivered
        // trace must still hold a single method info, with the name.
        Feed(manager, new CommandBytes(CommandType.PROCESS_START, 9).Bytes(),
            new CommandBytes(CommandType.PROCESS_TYPE, 9).Str(".NET CORE 8.0.1").Str("DOTNET_CORE").Str("key").Bytes(),
            Begin(), new CommandBytes(CommandType.SET_INFO, 9, 1).I32(10).Str("Shop.Worker").Str("Run").Bytes(), Begin(), End(), End());

        var trace = Assert.Single(_delivered.Delivered).PrimaryTrace;
        Assert.Equal("Shop.Worker::Run", Assert.Single(trace.Methods).FullName);
    }

    [Fact]
    public void TracesOverTheCallCountOrDurationLimitAreTerminated()
    {
        // With a limit of 2 calls, thread 1's three nested calls go over the count. Thread 2's one
        // call only goes over once the clock passes 10 minutes.
        var manager = CreateManager(new NameValueCollection { ["MaximumTraceCallCount"] = "2", ["MaximumTraceDurationMinutes"] = "10" });
        byte[] Begin(int thread, int function) => new CommandBytes(CommandType.BEGIN_CALL, 9, thread).I32(function).U64(1).U64(0).U16(0).Bytes();
        Feed(manager,
            new CommandBytes(CommandType.PROCESS_TYPE, 9).Str(".NET CORE 8.0.1").Str("DOTNET_CORE").Str("key").Bytes(),
            Begin(1, 10), Begin(1, 11), Begin(1, 12),
            Begin(2, 10));

        // A terminated trace is delivered with its open calls closed; the ghost left in its place
        // (dropped later by GhostFilter) takes the thread's remaining commands.
        IEnumerable<ITraceDetails> Terminated() => _delivered.Delivered.Select(b => b.PrimaryTrace).Where(t => t is not GhostTraceDetails);
        manager.TerminateLongRunningTraces();
        var overCount = Assert.Single(Terminated());
        // The trace over the count is expected to keep all 3 calls, be finalized and carry
        // InvalidRequest.
        Assert.Equal((1, TerminationReason.InvalidRequest, 3, true), (overCount.ThreadId, overCount.TerminationReason, overCount.Calls.Count, overCount.Finalized));

        // Eleven minutes is past the ten-minute limit, so thread 2 is now terminated with
        // OverflowError while thread 1's result stays as it was.
        _clock.UtcNow += TimeSpan.FromMinutes(11);
        manager.TerminateLongRunningTraces();
        Assert.Equal(new[] { (1, TerminationReason.InvalidRequest), (2, TerminationReason.OverflowError) },
            Terminated().Select(t => (t.ThreadId, t.TerminationReason)));
    }

    [Fact]
    public void AnHttpRequestOfAMultiThreadedProcessIsDeliveredWhenItsEntryCallEnds()
    {
        var manager = CreateManager();
        byte[] Begin(int function) => new CommandBytes(CommandType.BEGIN_CALL, 9, 1).I32(function).U64(1).U64(0).U16(0).Bytes();
        byte[] End(int function) => new CommandBytes(CommandType.END_CALL, 9, 1, 2000).I32(function).U8(0).Bytes();
        byte[] Info(int function, string name) => new CommandBytes(CommandType.SET_INFO, 9, 1).I32(function).Str("Shop.Api").Str(name).Bytes();

        // The request information arrives while call 10 is still open and turns the trace into an
        // HTTP trace with the /orders path, delivered when End(10) closes the entry call.
        Feed(manager, new CommandBytes(CommandType.PROCESS_START, 9).Bytes(), new CommandBytes(CommandType.PROCESS_TYPE, 9).Str(".NET 4.8").Str("STANDALONE").Str("key").Bytes(),
            Info(10, "Handle"), Info(11, "Load"), Begin(10), Begin(11), End(11),
            new CommandBytes(CommandType.HTTP_INCOMING_REQUEST_INFORMATION, 9, 1, 1900).I64(900).I32(200).Str("GET").Str("/orders").Bytes(),
            End(10));

        var trace = Assert.IsType<HttpTraceDetails>(Assert.Single(_delivered.Delivered).PrimaryTrace);
        Assert.Equal(("/orders", 2, true), (trace.Url, trace.Calls.Count, trace.Finalized));
    }

    [Fact]
    public void ALongRunningThreadBehindAFinishedOneIsTerminated()
    {
        var manager = CreateManager(new NameValueCollection { ["MaximumTraceCallCount"] = "2" });
        byte[] Begin(int thread) => new CommandBytes(CommandType.BEGIN_CALL, 9, thread).I32(10).U64(1).U64(0).U16(0).Bytes();
        // Thread 1 finishes; thread 2, behind it in the process's one builder, goes past the limit.
        Feed(manager, new CommandBytes(CommandType.PROCESS_START, 9).Bytes(), new CommandBytes(CommandType.PROCESS_TYPE, 9).Str(".NET 4.8").Str("STANDALONE").Str("key").Bytes(),
            new CommandBytes(CommandType.SET_INFO, 9, 1).I32(10).Str("Shop.Jobs").Str("Run").Bytes(),
            Begin(1), Begin(2), new CommandBytes(CommandType.END_CALL, 9, 1, 2000).I32(10).U8(0).Bytes(), Begin(2), Begin(2));
        // Thread 1's finished call is not delivered on its own while thread 2 is still open in the
        // same builder.
        Assert.Empty(_delivered.Delivered);

        // Thread 2 has three calls against a limit of 2, so it is terminated and the bundle
        // holding both threads is delivered.
        manager.TerminateLongRunningTraces();

        var bundle = Assert.Single(_delivered.Delivered);
        Assert.Equal(TerminationReason.InvalidRequest, bundle.ThreadTraces.Single(t => t.ThreadId == 2).TerminationReason);
    }
}
