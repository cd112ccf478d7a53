/*
 * Runs the API message processor against hand-made services to check what each message type does.
 * Process hands one batch to the processor through FakeManagementService and sets polling to every
 * 10 ms. It waits until every message in the batch is acknowledged, then cancels and awaits the
 * loop. Each test fills only the context members its messages use: statistics, the settings
 * service or the debug data transmitter.
 */
using System.Collections.Specialized;
using Elrolix.Agent.Core.Statistics;
using Elrolix.Agent.Core.Transmitters;
using Microsoft.Extensions.Logging.Abstractions;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Services.Messaging;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Elrolix.Tests.Management;

public class MessageActionTests
{
    /// <summary>Hands out one batch of messages, then none; records the acknowledgements.</summary>
    private sealed class FakeManagementService(params AgentMessage[] batch) : IAgentManagementService
    {
        /// <summary>
        /// Swapped for an empty list on the first poll, so later polls return nothing.
        /// </summary>
        private IList<AgentMessage> _pending = batch.ToList();
        public List<AgentMessage> Acknowledged { get; } = [];
        /// <summary>
        /// RunContinuationsAsynchronously keeps the awaiting test off the processor's thread when
        /// the last acknowledgement completes this source.
        /// </summary>
        public TaskCompletionSource AllAcknowledged { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public Task<IList<AgentMessage>> CheckForMessages(CancellationToken token)
        {
            var messages = _pending;
            _pending = new List<AgentMessage>();
            return Task.FromResult(messages);
        }

        public Task AcknowledgeMessage(AgentMessage message, CancellationToken token)
        {
            Acknowledged.Add(message);
            // Completes once the number of acknowledgements reaches the batch size.
            if (Acknowledged.Count == batch.Length) AllAcknowledged.TrySetResult();
            return Task.CompletedTask;
        }

        public Task<AgentSettingsResponse> RequestApplicationSettings(string apiKey, CancellationToken token) =>
            throw new NotSupportedException();
    }

    private sealed class FakeSettingsService : IApplicationSettingsManagementService
    {
        /// <summary>
        /// Records the API keys asked for, with "*" for an update of all keys.
        /// </summary>
        public List<string> Calls { get; } = [];
        public void ObserveApiKey(string apiKey) { }
        public Task RunAsync(TimeSpan refreshInterval, CancellationToken token) => Task.CompletedTask;

        public Task<(bool success, string message)> UpdateApplication(string apiKey, CancellationToken token)
        {
            // Throws for "broken" before recording, so a failing call leaves no entry in Calls.
            if (apiKey == "broken") throw new InvalidOperationException("settings service down");
            Calls.Add(apiKey);
            return Task.FromResult((true, "updated " + apiKey));
        }

        public Task<(bool success, string message)> UpdateAll(CancellationToken token)
        {
            Calls.Add("*");
            // Reports failure, yet its text still ends up as the message response, as the settings
            // test asserts.
            return Task.FromResult((false, "updated all"));
        }
    }

    private static async Task<FakeManagementService> Process(MessageProcessorContext context, params AgentMessage[] messages)
    {
        var service = new FakeManagementService(messages);
        context.AgentManagementService = service;
        // A poll interval of ten milliseconds in TimeSpan format keeps the loop quick.
        context.AgentConfiguration = new AgentConfiguration(new NameValueCollection { ["PollForMessagesInterval"] = "00:00:00.010" });
        // The 10 second token bounds both the wait for acknowledgements and the processor run.
        using var cancellation = new CancellationTokenSource(TimeSpan.FromSeconds(10));
        var running = new ApiMessageProcessor(context, NullLogger<ApiMessageProcessor>.Instance).Execute(cancellation.Token);
        await service.AllAcknowledged.Task.WaitAsync(cancellation.Token);
        // Cancelling stops the polling loop; awaiting it then surfaces any exception from Execute.
        cancellation.Cancel();
        await running;
        return service;
    }

    [Fact]
    public async Task StatsMessageIsAnsweredWithRefreshedStatistics()
    {
        var statistics = new AgentStatistics();
        // The handler runs when the processor asks for a refresh, so 42 in the response shows the
        // refresh came before serialising.
        statistics.RefreshRequested += (_, _) => statistics.TraceStatistics.TotalProcessed = 42;
        var message = new AgentMessage { Id = 1, MessageType = MessageType.Stats };

        var service = await Process(new MessageProcessorContext { AgentStatistics = statistics }, message);

        Assert.Same(message, Assert.Single(service.Acknowledged));
        Assert.Equal(42, JObject.Parse(message.Response)["TraceStatistics"]!["TotalProcessed"]!.Value<long>());
    }

    [Fact]
    public async Task SettingsMessagesUpdateTheirKeyOrAllKeysAndFailuresStillAcknowledge()
    {
        var settings = new FakeSettingsService();
        // The key keeps its spaces when passed on; it is not trimmed.
        var forKey = new AgentMessage { Id = 1, MessageType = MessageType.SamplingSettingsUpdate, ApplicationApiKey = " key1 " };
        // An empty key makes the processor update all keys.
        var forAll = new AgentMessage { Id = 2, MessageType = MessageType.BlacklistUpdate, ApplicationApiKey = "" };
        var failing = new AgentMessage { Id = 3, MessageType = MessageType.BlacklistUpdate, ApplicationApiKey = "broken" };
        // 99 is a type with no action.
        var unknown = new AgentMessage { Id = 4, MessageType = (MessageType)99 };

        var service = await Process(new MessageProcessorContext { ApplicationSettingsManagementService = settings },
            forKey, forAll, failing, unknown);

        // "broken" is missing because the throw comes before it is recorded.
        Assert.Equal(new[] { " key1 ", "*" }, settings.Calls);
        Assert.Equal(("updated  key1 ", "updated all"), (forKey.Response, forAll.Response));
        // A throwing action is rolled back and logged; its message is acknowledged unanswered and
        // the rest of the batch goes on. A type without an action is answered with the error.
        Assert.Equal(new long[] { 1, 2, 3, 4 }, service.Acknowledged.Select(m => m.Id));
        Assert.Null(failing.Response);
        Assert.StartsWith("Processing message failed with an error:", unknown.Response);
    }

    [Fact]
    public async Task DebugFlagMessageChangesFlagsOnlyOnceTransmissionIsEnabled()
    {
        var transmitter = new DebugDataTransmitter(NullLogger<DebugDataTransmitter>.Instance,
            new ElrolixApiClient(NullLogger<ElrolixApiClient>.Instance, new HttpClient()));
        var context = new MessageProcessorContext { DebugDataTransmitter = transmitter };
        // Sent while transmission is still disabled, so the flags stay None.
        var before = new AgentMessage { Id = 1, MessageType = MessageType.SetDebugDataFlag, MessageData = "enable:InvalidData" };
        await Process(context, before);
        // Enabled between the two Process runs, which share the same context and transmitter.
        transmitter.Enable();
        // Names match without regard to case, and later entries override earlier ones. InvalidData
        // is enabled and then disabled, "Bogus" is reported and skipped, and "junk" changes no
        // flag.
        var after = new AgentMessage
        {
            Id = 2, MessageType = MessageType.SetDebugDataFlag,
            MessageData = "enable:NetCore_FailedParsing,ENABLE:InvalidData,disable:InvalidData,enable:Bogus,junk"
        };

        await Process(context, after);

        Assert.EndsWith("Flags are now: None" + Environment.NewLine, before.Response);
        Assert.Equal(DebugDataFlag.NetCore_FailedParsing, transmitter.Flags);
        Assert.Contains("Bogus is not a valid flag, ignoring", after.Response);
    }
}
