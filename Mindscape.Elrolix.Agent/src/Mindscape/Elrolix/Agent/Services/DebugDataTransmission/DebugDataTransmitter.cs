/*
 * Queues debug data packages in a bounded channel and uploads them in the background through four
 * concurrent delivery loops. Initialize must be called once to supply agent settings, and RunAsync
 * waits for it before starting the workers, so the two may be called in either order. Packages are
 * accepted only after Enable and only for flags switched on with EnableDebugFlag. Each delivery
 * registers the upload with the API to obtain a signed URL, uploads the payload there, and updates
 * interlocked counters that the public properties expose.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Elrolix.Agent.Core.Diagnostics;
using Elrolix.Agent.Core.Transmitters;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Mindscape.Elrolix.Agent.Services.DebugDataTransmission
{
    public class DebugDataTransmitter : IDebugDataTransmitter
    {
        private record DeliveryRequest(string PackageName, byte[] Payload);

        /// <summary>
        /// Upper bound on queued packages when no length is given; once full, DeliverDebugPackage
        /// returns false instead of blocking because it uses TryWrite.
        /// </summary>
        private const int DefaultMaximumQueueLength = 25000;
        private const int DeliveryWorkerCount = 4;
        private readonly Channel<DeliveryRequest> _deliveryQueue;
        private readonly ILogger<DebugDataTransmitter> _logger;
        /// <summary>
        /// Bridges Initialize and RunAsync; continuations run asynchronously so SetResult in
        /// Initialize does not start the workers inline on the caller's thread.
        /// </summary>
        private readonly TaskCompletionSource<IAgentSettingsStore> _agentSettingsSource = new(TaskCreationOptions.RunContinuationsAsynchronously);
        private readonly ElrolixApiClient _elrolixApiClient;
        private DebugDataFlag _flags = DebugDataFlag.None;
        private int _processed = 0;
        private int _delivered = 0;
        private int _failed = 0;
        /// <summary>
        /// _initialized and _enabled are 0/1 flags changed with Interlocked so Initialize succeeds
        /// only once and Enable is seen by other threads.
        /// </summary>
        private int _initialized = 0;
        private int _enabled = 0;
        private long _bytesDelivered = 0;

        public DebugDataTransmitter(ILogger<DebugDataTransmitter> logger, ElrolixApiClient elrolixApiClient)
            : this(logger, elrolixApiClient, DefaultMaximumQueueLength)
        {
        }

        internal DebugDataTransmitter(ILogger<DebugDataTransmitter> logger, ElrolixApiClient elrolixApiClient, int maximumQueueLength)
        {
            _logger = logger ?? throw new ArgumentNullException(nameof(logger));
            _elrolixApiClient = elrolixApiClient ?? throw new ArgumentNullException(nameof(elrolixApiClient));
            if (maximumQueueLength <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumQueueLength));
            }

            // Many writers and the four readers share the channel; synchronous continuations are
            // off so a writer never runs a reader's loop inline.
            _deliveryQueue = Channel.CreateBounded<DeliveryRequest>(new BoundedChannelOptions(maximumQueueLength)
            {
                AllowSynchronousContinuations = false,
                FullMode = BoundedChannelFullMode.Wait,
                SingleReader = false,
                SingleWriter = false
            });
        }

        public void Initialize(IAgentSettingsStore agentSettings)
        {
            ArgumentNullException.ThrowIfNull(agentSettings);

            // Exchange makes the check and set atomic, so a second call throws even when two calls
            // race.
            if (Interlocked.Exchange(ref _initialized, 1) != 0)
            {
                throw new InvalidOperationException("Debug data transmission has already been initialized.");
            }

            _agentSettingsSource.SetResult(agentSettings);
        }

        public int Processed { get { return _processed; } }

        public int Delivered { get { return _delivered; } }

        public int Failed { get { return _failed; } }

        /// <summary>
        /// -1 signals that transmission is not enabled, as distinct from an empty queue.
        /// </summary>
        public int QueueLength => IsEnabled ? _deliveryQueue.Reader.Count : -1;

        public long BytesDelivered { get { return _bytesDelivered; } }

        public DebugDataFlag Flags => IsEnabled ? _flags : DebugDataFlag.None;

        public async Task RunAsync(CancellationToken token)
        {
            // Cancellation while waiting for Initialize ends RunAsync before any worker starts.
            var agentSettings = await _agentSettingsSource.Task.WaitAsync(token);
            var agentId = agentSettings.AgentId.ToString("N");
            var workers = new Task[DeliveryWorkerCount];
            for (var index = 0; index < workers.Length; index++)
            {
                workers[index] = DeliveryLoop(agentSettings, agentId, token);
            }

            await Task.WhenAll(workers);
        }

        public void Enable()
        {
            Interlocked.Exchange(ref _enabled, 1);
        }

        private bool IsEnabled => Volatile.Read(ref _enabled) != 0;

        /// <summary>
        /// Before Enable every package is discarded but reported as accepted with true. Afterwards
        /// it returns false when the flag is not switched on or the queue is full. HasFlag needs
        /// all bits of flag, so a combined flag is queued only if each part is enabled.
        /// </summary>
        public bool DeliverDebugPackage(DebugDataFlag flag, string packageName, byte[] payload)
        {
            if (!IsEnabled)
            {
                return true;
            }

            if (!_flags.HasFlag(flag))
            {
                return false;
            }

            try
            {
                return _deliveryQueue.Writer.TryWrite(new DeliveryRequest(packageName, payload));
            }
            catch (Exception ex)
            {
                _logger.LogError(ex, "Failed to queue debug data package {PackageName}", packageName);
                return false;
            }
        }

        private async Task DeliveryLoop(IAgentSettingsStore agentSettings, string agentId, CancellationToken token)
        {
            // Each loop takes its own items, so packages may upload out of order and up to four at
            // once.
            await foreach (var deliveryRequest in _deliveryQueue.Reader.ReadAllAsync(token))
            {
                try
                {
                    // Processed counts every item taken, whether it is later delivered or counted
                    // as failed.
                    Interlocked.Increment(ref _processed);
                    var request = new DiagnosticsUploadRegisterRequest
                    {
                        AgentId = agentId,
                        Key = $"{agentId}/{deliveryRequest.PackageName}"
                    };

                    var result = await _elrolixApiClient.Post<DiagnosticsUploadRegisterRequest, DiagnosticsUploadRegisterResult>(agentSettings.DefaultApiKey, "traces/diagnostics-upload-request", request, token);
                    // A null result is turned into an exception so it is logged and counted as a
                    // failure like any other.
                    if (result == null)
                    {
                        throw new Exception("Failed to get a signed url.");
                    }

                    await _elrolixApiClient.UploadToS3Async(result.UploadUrl, new MemoryStream(deliveryRequest.Payload), new Dictionary<string, string>()
                    {
                        { "AgentId", agentId },
                        { "ApplicationId", result.ApplicationId.ToString() }
                    }, token);

                    Interlocked.Increment(ref _delivered);
                    Interlocked.Add(ref _bytesDelivered, deliveryRequest.Payload.Length);
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogError(ex, "Failed to deliver debug data package {PackageName}", deliveryRequest.PackageName);
                    Interlocked.Increment(ref _failed);
                }
            }
        }

        public void EnableDebugFlag(DebugDataFlag flag)
        {
            // Flag changes made before Enable are ignored, so flags take effect only if switched
            // on after Enable.
            if (!IsEnabled)
            {
                return;
            }

            _flags |= flag;
        }

        public void DisableDebugFlag(DebugDataFlag flag)
        {
            if (!IsEnabled)
            {
                return;
            }

            _flags = (DebugDataFlag)(_flags & ~flag);
        }
    }
}
