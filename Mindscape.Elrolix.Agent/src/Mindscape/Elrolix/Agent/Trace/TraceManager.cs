/*
 * Turns raw profiler command packets into trace builders and hands finished traces to
 * post-processing. Packets are drained from the inbound queue, and batched packets are split into
 * length-prefixed commands and replayed in batch-counter order for each process. Each command is
 * then parsed and counted. GetTraceBuilder routes it to a builder, handling process-level commands
 * inline. ApplyCallToBuilder applies it, and any completed bundles are delivered. Builders live in
 * one dictionary shared with two timed background stages, one pruning finalized builders and one
 * force-terminating traces that break call-count or duration limits; every change to that
 * dictionary is made under one lock. Per-process state is created the first time a process is
 * seen, and END_OF_TRACE drops the context and counters but keeps the builder strategy.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace.Context;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Converters;
using Mindscape.Elrolix.APM.Utilities;
using Elrolix.Agent.Common.ProfilerConfiguration;
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Trace.PostProcess;
using Elrolix.Agent.Core.Utils;
using Elrolix.Agent.Model.WireProtocol.Commands;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Trace
{
    public class TraceManager
    {
        /// <summary>
        /// Individual commands inside a batch payload start this many bytes in, so
        /// ProcessBatchedCommand begins its walk at this offset.
        /// </summary>
        private const int BATCH_STARTING_OFFSET = 13;
        /// <summary>
        /// Period of the finalized-builder pruning stage in milliseconds, so pruning runs every 30
        /// seconds.
        /// </summary>
        private const int FinalizedBuilderCleanupInterval = 30000;
        private const int CommandStreamFlushInterval = 10000;

        /// <summary>
        /// Built in the constructor with TryGetCachedMethodInfo as its callback, so parsing can
        /// resolve class and method names from the per-process method caches.
        /// </summary>
        private readonly ReusableCommandParser _commandParser;
        private readonly IPostProcessingStrategyManager _postProcessingManager;
        private readonly InboundTraceQueue _inboundTraceQueue;
        private readonly ILogger _logger;
        private readonly IProcessConfigurationProvider _configurationProvider;
        private readonly IDateProvider _dateProvider;
        private readonly CancellationToken _token;
        private readonly ProfiledApplicationMonitor profiledApplicationMonitor;
        /// <summary>
        /// Limit filters checked once a minute by TerminateLongRunningTraces; a failed result
        /// terminates the offending thread's trace.
        /// </summary>
        private readonly List<ITraceFilter> _traceLimitFilters;

        /// <summary>
        /// Live builders keyed by GetUniqueKey: a per-trace key for thread-per-request process
        /// types, a per-process key otherwise. After THREAD_START_2 the parent and child thread
        /// keys point at the same multi-threaded builder, so one builder can sit under several
        /// keys.
        /// </summary>
        private readonly Dictionary<long, ITraceBuilder> _activeTraceBuilders = new();
        /// <summary>
        /// Per-process factory for new builders, filled by ApplyBuilderStrategy. A process counts
        /// as known exactly when it has an entry here, and FinalizeProcess does not remove it.
        /// </summary>
        private readonly Dictionary<int, Func<IProcessConfigurationProvider, long, int, int, ITraceBuilder>> _processBuilderStrategies = new();
        /// <summary>
        /// Per-process context holding the expected batch counter, out-of-order batches, method
        /// cache and timer frequency. It is created by InitializeProcessContextCache and removed
        /// when the process ends.
        /// </summary>
        private readonly Dictionary<int, ProcessContext> _processCaches = new();
        /// <summary>
        /// Per process, this dictionary counts each command type received and the next one counts
        /// BEGIN_CALL commands by function id; UpdateCommandCounters fills both and FinalizeProcess
        /// clears both.
        /// </summary>
        private readonly Dictionary<int, Dictionary<CommandType, int>> _processCommandCounters = new();
        private readonly Dictionary<int, Dictionary<int, int>> _processCallCounters = new();
        private readonly Dictionary<string, int> _filterCounts = new();
        private readonly string _debugFolder;
        private DateTime _lastCleanupPerformed;
        private readonly TimeSpan _traceCleanupFrequency;
        private readonly int _maxActiveTraceBuilders;
        private long _tracesProcessed;
        private long _commandsParsed;
        private long _commandsApplied;
        private long _commandsRejectedTraceBuilderLimit;
        private long _tracesDiscardedAsProfilerSampled;
        private long _tracesDiscardedAsTerminated;

        /// <summary>
        /// Debug only field to verify the performance of filters
        /// </summary>
        private long _totalFilterTimeInMillis;
        /// <summary>
        /// Stopwatch tick value before which progress logging is suppressed; it starts at zero, so
        /// the first processed batch logs.
        /// </summary>
        private long _nextProfilerInputProgressLogTimestamp;
        private readonly bool _useLegacyTraceBuilder;
        /// <summary>
        /// Used only for .NET technology strings carrying neither the '.NET CORE ' nor the '.NET
        /// Framework ' prefix, mapping the profiler's process type text to a ProcessType.
        /// </summary>
        private readonly Dictionary<string, ProcessType> _dotNetProcessTypeMap = new()
        {
            {"STANDALONE", ProcessType.DotNetSA},
            {"IIS_WORKER_PROCESS", ProcessType.IISWorkerProcess},
            {"DOTNET_CORE", ProcessType.DotNetCore},
            {"OWIN_HOST", ProcessType.DotNetOWIN },
        };

        /// <summary>
        /// Held for every add, replace and remove on _activeTraceBuilders and while snapshots of it
        /// are taken for iteration.
        /// </summary>
        private readonly object _traceBuilderLock = new();

        /// <summary>
        /// Raised with the process id after END_OF_TRACE has finalized that process's builders and
        /// cleared its per-process state.
        /// </summary>
        public event EventHandler<int> ProcessEnded;

        public TraceManager(
            ILogger logger,
            InboundTraceQueue inboundTraceQueue,
            IPostProcessingStrategyManager postProcessingManager,
            IProcessConfigurationProvider configurationProvider,
            IDateProvider dateProvider,
            IAgentConfiguration configuration,
            ProfiledApplicationMonitor profiledApplicationMonitor,
            CancellationToken token)
        {
            _logger = logger;
            // The parser receives a callback rather than the caches themselves, so it always reads
            // whatever context _processCaches holds at parse time.
            _commandParser = new ReusableCommandParser(TryGetCachedMethodInfo);
            _inboundTraceQueue = inboundTraceQueue;
            _postProcessingManager = postProcessingManager;
            _configurationProvider = configurationProvider;
            _dateProvider = dateProvider;
            _token = token;
            this.profiledApplicationMonitor = profiledApplicationMonitor;

            _debugFolder = configuration.TraceFolder;
            _lastCleanupPerformed = dateProvider.UtcNow;
            // Settings are copied into fields here once, so the values in force are those present
            // when the manager was built.
            _traceCleanupFrequency = TimeSpan.FromSeconds(configuration.LongRunningTraceCleanupFrequencySeconds);
            _maxActiveTraceBuilders = configuration.MaximumActiveTraceBuilders;
            _useLegacyTraceBuilder = configuration.UseLegacyProcessor;

            // TerminateLongRunningTraces runs these two limits in this order against every live
            // trace, and the call-count limit is checked before the duration limit.
            _traceLimitFilters = new List<ITraceFilter>
            {
                new MaximumCallCountFilter(configuration.MaximumTraceCallCount),
                new MaximumTraceDurationFilter(configuration.MaximumTraceDurationMinutes, _dateProvider)
            };
        }

        /// <summary>
        /// Resolves names from the method cache of the given process. Both outs are nulled first,
        /// so callers get null names whenever it returns false, either because the process has no
        /// context or because the function id is not in its cache.
        /// </summary>
        private bool TryGetCachedMethodInfo(int processId, int functionId, out string className, out string methodName)
        {
            className = null;
            methodName = null;
            if (!_processCaches.TryGetValue(processId, out var cache))
            {
                return false;
            }

            var info = cache.MethodCache.GetById(functionId);
            if (info == null)
            {
                return false;
            }

            className = info.ClassName;
            methodName = info.MethodName;
            return true;
        }

        public long TracesProcessed => _tracesProcessed;
        public long CommandsParsed => _commandsParsed;
        public long CommandsApplied => _commandsApplied;
        public long CommandsRejectedTraceBuilderLimit => _commandsRejectedTraceBuilderLimit;
        public long TracesDiscardedAsProfilerSampled => _tracesDiscardedAsProfilerSampled;
        public long TracesDiscardedAsTerminated => _tracesDiscardedAsTerminated;
        public long TotalFilterTimeInMillis => _totalFilterTimeInMillis;
        /// <summary>
        /// This and the dictionary properties below return the internal dictionaries themselves
        /// rather than copies, so readers see them change while commands are processed.
        /// </summary>
        public Dictionary<long, ITraceBuilder> ActiveTraces => _activeTraceBuilders;

        /// <summary>
        /// When set, every command goes through ProcessSingleCommandMeasured, which records time
        /// and allocations per stage; when null, the plain path runs with no measurement.
        /// </summary>
        internal ITraceManagerStageObserver StageObserver { get; set; }

        public Dictionary<int, ProcessContext> MethodCaches => _processCaches;

        public Dictionary<int, Dictionary<int, int>> FunctionCounters => _processCallCounters;

        public Dictionary<int, Dictionary<CommandType, int>> CommandCounters => _processCommandCounters;

        public Dictionary<string, int> FilterCounts => _filterCounts;

        /// <summary>
        /// The main loop, run this async, it'll stop executed once cancellation is trigerred on the token.
        /// Recommend to not await, since this should run the duration of the application runtime.
        /// </summary>
        public async Task Execute(CancellationToken token)
        {
            // Three stages share this manager's state: command intake, pruning of finalized
            // builders every 30 seconds, and termination of over-limit traces every minute.
            var processingStages = new List<AgentProcessingStage>
            {
                new("Trace command processing", ProcessIncomingTraces),
                new("Finalized trace cleanup", PeriodicallyRemoveFinalizedBuilders),
                new("Long-running trace termination", PeriodicallyTerminateLongRunningTraces)
            };

            try
            {
                // The runner drives all three stages with the same token until it completes or
                // throws.
                await new AgentProcessingPipelineRunner().RunAsync(processingStages, token);
            }
            finally
            {
                // Logged from finally, so the stop message appears on cancellation and on failure
                // alike.
                _logger.Log("TraceManager stopped");
            }
        }

        private async Task ProcessIncomingTraces(CancellationToken token)
        {
            // Each time the queue reports data, ExecuteOnce drains everything available; the loop
            // ends once the wait reports false.
            while (await _inboundTraceQueue.WaitToReadAsync(token))
            {
                try
                {
                    // Exceptions are logged and swallowed, so one bad packet does not end intake;
                    // the next wait resumes draining.
                    ExecuteOnce(token);
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
            }
        }

        public void ExecuteOnce()
        {
            // Uses the token captured at construction, not the one passed to Execute.
            ExecuteOnce(_token);
        }

        /// <summary>
        /// variant of execute that can be driven on a thread.
        /// preferable to use Execute function in asynchronous manner
        /// </summary>
        private void ExecuteOnce(CancellationToken token)
        {
            // Draining stops at the first empty or invalid packet or on cancellation; that packet
            // has already been dequeued, so it is dropped and the rest wait for the next drain.
            while (_inboundTraceQueue.TryDequeue(out var bytesTransferred)
                && bytesTransferred.Length > 0 && IsValidPacket(bytesTransferred)
                && !token.IsCancellationRequested)
            {
                // Byte 2 of a packet, the one after the two-byte length prefix checked by
                // IsValidPacket, holds the command type and decides between batch and
                // single-command handling.
                if (bytesTransferred.Span[2] == (int)CommandType.BATCHED_COMMAND)
                {
                    var batchedCommand = new BatchedCommand(bytesTransferred);
                    HandleBatchedCommand(batchedCommand);
                }
                else
                {
                    // A non-batched packet is handled directly and never passes through the
                    // per-process batch ordering.
                    ProcessSingleCommand(bytesTransferred);
                }
            }
        }

        /// <summary>
        /// Runs until the shutdown signal has been received
        /// </summary>
        private async Task PeriodicallyRemoveFinalizedBuilders(CancellationToken token)
        {
            using PeriodicTimer ticker = new(TimeSpan.FromMilliseconds(FinalizedBuilderCleanupInterval));
            // Ticks every 30 seconds. Cancellation surfaces as an exception from the wait outside
            // the try, ending the stage.
            while (await ticker.WaitForNextTickAsync(token))
            {
                try
                {
                    RemoveFinalizedBuilders();
                }
                catch (ThreadAbortException)
                {
                    // A thread abort ends this stage quietly instead of being logged like other
                    // failures.
                    return;
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
            }
        }

        internal void HandleBatchedCommand(BatchedCommand command)
        {
            // it is possible that the agent was started after the application, 
            // if that's the case then ProcessStart wouldn't have been emitted as part of the profiler logic
            // so the process won't be initialized as part of the ProcessStart command, we should initialize in this case
            if (!IsKnownProcess(command.ProcessId))
            {
                // doesn't matter if the batch count is greater than 1, we'll just start at that count, i.e. we're immediately out of sync
                InitializeProcess(command.ProcessId, command.Counter);
                _logger.Log(nameof(HandleBatchedCommand), Agent.Common.Logging.LogLevel.Info, $"Initializing existing process {command.ProcessId} at batch {command.Counter}");
            }

            // A process can be known, because it has a builder strategy, yet have no context, for
            // example after END_OF_TRACE removed the context but kept the strategy. In that case
            // the context is rebuilt at the incoming counter.
            if (!_processCaches.ContainsKey(command.ProcessId))
            {
                InitializeProcessContextCache(command.ProcessId, command.Counter);
            }

            // Every path above guarantees a context exists for this process id.
            var context = _processCaches[command.ProcessId];
            // Only the exactly expected counter is applied straight away. For example, with
            // BatchCounter 4 a batch numbered 4 is processed, the counter moves to 5, and any
            // pending batch the context now reports as ready is drained.
            if (context.BatchCounter == command.Counter)
            {
                // this is the batch we were anticipating, continue as normal
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.Log(nameof(HandleBatchedCommand), Agent.Common.Logging.LogLevel.Verbose, $"Received expected batch: {command.Counter} from process {command.ProcessId}");
                }
                ProcessBatchedCommand(command);
                // The counter advances before pending batches are examined, so GetPendingCommands
                // sees the new expectation.
                context.IncrementBatchCounter();
                ProcessPendingCommands(context);
            }
            else if (context.BatchCounter != command.Counter && context.PendingBatches.Count < 10)
            {
                // Any counter other than the expected one is parked while fewer than 10 are
                // pending. For example, expecting 4 and receiving 6 stores 6 until 4 and 5 arrive.
                _logger.Log(nameof(HandleBatchedCommand), Agent.Common.Logging.LogLevel.Warning, $"Out of sequence batch received, expected: {context.BatchCounter}, actual: {command.Counter} from process {command.ProcessId}");
                context.PendingBatches.Add(command);
            }
            else
            {
                // With 10 already pending, the new batch is parked too, and the context is told to
                // compensate for the missing batches before pending work is drained.
                _logger.Log(nameof(HandleBatchedCommand), Agent.Common.Logging.LogLevel.Warning, $"The 'Pending Batches' limit has been reached ({context.PendingBatches.Count}/10),");
                context.PendingBatches.Add(command);
                // Taken before draining, so it covers the batch just added as well as the earlier
                // ones.
                var latestBatchCounter = context.PendingBatches.Max(b => b.Counter);
                context.CompensateForMissingBatches();
                ProcessPendingCommands(context);
                // Forces the expected counter past the newest batch seen. For example, if the
                // counter stands at 12 after draining and the latest pending batch was 15, it is
                // incremented to 16.
                while (context.BatchCounter <= latestBatchCounter)
                {
                    context.IncrementBatchCounter();
                }
            }
        }

        private void ProcessPendingCommands(ProcessContext context)
        {
            // Copied to a list first because the loop removes entries from PendingBatches while
            // walking the candidates.
            var candidates = context.GetPendingCommands().ToList();
            if (candidates.Count > 0)
            {
                foreach (var c in candidates)
                {
                    ProcessBatchedCommand(c);
                    context.PendingBatches.Remove(c);
                    // Each drained batch advances the expected counter by one, matching the
                    // handling of an in-order arrival.
                    context.IncrementBatchCounter();
                }
            }
        }

        private void ProcessBatchedCommand(BatchedCommand command)
        {
            try
            {
                // The offset walks the payload, and each command starts with its own two-byte
                // length, which counts those two bytes.
                var offset = BATCH_STARTING_OFFSET;
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.Log(nameof(ProcessBatchedCommand), Agent.Common.Logging.LogLevel.Verbose, $"Batch {command.Counter} received with {command.CommandCount} commands, batch command payload size: {command.Payload.Length}");
                }
                for (int i = 0; i < command.CommandCount; i++)
                {
                    // For example, if the first command declares 20 bytes, it occupies payload
                    // bytes 13 to 32 and the next one starts at 33.
                    var commandSize = BitConverter.ToInt16(command.Payload.Span.Slice(offset, 2));
                    // The same length check as for top-level packets is applied to each inner
                    // command; an invalid one is logged in hex and skipped, but the walk still
                    // advances by its declared size.
                    if (IsValidPacket(command.Payload.Slice(offset, commandSize)))
                    {
                        ProcessSingleCommand(command.Payload.Slice(offset, commandSize));
                    }
                    else
                    {
                        _logger.Log(nameof(ProcessBatchedCommand), Agent.Common.Logging.LogLevel.Warning, $"Invalid packet in batch: {ByteUtils.GetHexValue(command.Payload.Slice(offset, commandSize).ToArray())}");
                    }
                    offset += commandSize;
                }
                // The walk ends after CommandCount commands; any difference from the payload
                // length, in either direction, is only logged.
                if (offset != command.Payload.Length)
                {
                    _logger.Log(nameof(ProcessBatchedCommand), Agent.Common.Logging.LogLevel.Warning, $"We missed part of a batch, expected: {command.Payload.Length}, actual: {offset}");
                }

                // Reached only if the whole batch was walked without throwing. A declared size
                // running past the payload makes Slice throw, and the remaining commands of the
                // batch are then lost to the catch below.
                LogProfilerInputProgress(command);
            }
            catch (Exception e)
            {
                _logger.LogException(e);
            }
        }

        private void LogProfilerInputProgress(BatchedCommand command)
        {
            long timestamp = Stopwatch.GetTimestamp();
            // Throttled to at most one log every five seconds using Stopwatch ticks, so busy batch
            // traffic does not flood the log.
            if (timestamp < _nextProfilerInputProgressLogTimestamp)
            {
                return;
            }

            _nextProfilerInputProgressLogTimestamp = timestamp + PipelineProgressLogIntervalTicks;
            _logger.LogInformation(
                "Profiler input active: batch={BatchCounter}, batchCommands={BatchCommandCount}, commandsParsed={CommandsParsed}, commandsApplied={CommandsApplied}, activeTraceBuilders={ActiveTraceBuilders}",
                command.Counter,
                command.CommandCount,
                _commandsParsed,
                _commandsApplied,
                _activeTraceBuilders.Count);
        }

        private void ProcessSingleCommand(ReadOnlyMemory<byte> payload)
        {
            // Read once into a local, so a change to the property during this command cannot
            // switch paths halfway through.
            ITraceManagerStageObserver stageObserver = StageObserver;
            if (stageObserver != null)
            {
                ProcessSingleCommandMeasured(payload, stageObserver);
                return;
            }

            // A command that fails to parse still counts as parsed but goes no further.
            var call = _commandParser.Parse(payload.Span);
            _commandsParsed++;
            if (call == null)
            {
                return;
            }
            UpdateCommandCounters(call);

            // A null builder here means either a process-level command handled inline inside
            // GetTraceBuilder or a refusal because the builder limit was reached.
            var builder = GetTraceBuilder(call);
            if (builder == null)
            {
                return;
            }
            ApplyCallToBuilder(call, builder);
            // Delivery is attempted after every applied command, so a bundle is handed off as soon
            // as its builder reports it complete.
            DeliverCompletedTraces(builder);
        }

        private void ProcessSingleCommandMeasured(ReadOnlyMemory<byte> payload, ITraceManagerStageObserver stageObserver)
        {
            // Each stage is bracketed by a timestamp and the current thread's allocated-byte
            // count, and the stage's tick and byte differences are recorded with the command's
            // type.
            long allocationsBefore = GC.GetAllocatedBytesForCurrentThread();
            long timestampBefore = Stopwatch.GetTimestamp();
            var call = _commandParser.Parse(payload.Span);
            // The parsing stage is recorded even when parsing fails; the type passed is then null.
            stageObserver.Record(
                TraceManagerStage.CommandParsing,
                call?.GetType(),
                Stopwatch.GetTimestamp() - timestampBefore,
                GC.GetAllocatedBytesForCurrentThread() - allocationsBefore);
            _commandsParsed++;
            if (call == null)
            {
                return;
            }
            UpdateCommandCounters(call);

            allocationsBefore = GC.GetAllocatedBytesForCurrentThread();
            timestampBefore = Stopwatch.GetTimestamp();
            var builder = GetTraceBuilder(call);
            stageObserver.Record(
                TraceManagerStage.BuilderResolution,
                call.GetType(),
                Stopwatch.GetTimestamp() - timestampBefore,
                GC.GetAllocatedBytesForCurrentThread() - allocationsBefore);
            // Builder resolution has already been recorded at this point, so commands handled
            // inline still show up in the measurements.
            if (builder == null)
            {
                return;
            }

            allocationsBefore = GC.GetAllocatedBytesForCurrentThread();
            timestampBefore = Stopwatch.GetTimestamp();
            ApplyCallToBuilder(call, builder);
            stageObserver.Record(
                TraceManagerStage.CommandApplication,
                call.GetType(),
                Stopwatch.GetTimestamp() - timestampBefore,
                GC.GetAllocatedBytesForCurrentThread() - allocationsBefore);

            allocationsBefore = GC.GetAllocatedBytesForCurrentThread();
            timestampBefore = Stopwatch.GetTimestamp();
            DeliverCompletedTraces(builder);
            stageObserver.Record(
                TraceManagerStage.CompletedTraceDelivery,
                call.GetType(),
                Stopwatch.GetTimestamp() - timestampBefore,
                GC.GetAllocatedBytesForCurrentThread() - allocationsBefore);
        }

        private void UpdateCommandCounters(ICommand call)
        {
            if (call == null)
            {
                return;
            }

            // Both per-process counter maps are created lazily on the first command from that
            // process.
            if (!_processCommandCounters.ContainsKey(call.ProcessId))
            {
                _processCommandCounters[call.ProcessId] = new Dictionary<CommandType, int>();
            }

            if (!_processCallCounters.ContainsKey(call.ProcessId))
            {
                _processCallCounters[call.ProcessId] = new Dictionary<int, int>();
            }

            // collect some data about the commands received from the profiler, the initial roll out is to help size the server, this is achieved by providing the ProfilerForwarder
            // with the first level of deeper information in the form of "CommandCounters", but we also want the count of each call according to their functionId, so we have "CallCounters" here.
            if (!_processCommandCounters[call.ProcessId].ContainsKey(call.Type))
            {
                _processCommandCounters[call.ProcessId].Add(call.Type, 1);
            }
            else
            {
                _processCommandCounters[call.ProcessId][call.Type]++;
            }

            // Only begin-call commands feed the per-function counts, and the function id is
            // narrowed to int to form the key.
            if (call.Type == CommandType.BEGIN_CALL || call.Type == CommandType.BEGIN_CALL_WITH_LINE_DETAILS)
            {
                if (call is BeginCallCommand beginCallCommand)
                {
                    if (!_processCallCounters[call.ProcessId].ContainsKey((int)beginCallCommand.FunctionId))
                    {
                        _processCallCounters[call.ProcessId].Add((int)beginCallCommand.FunctionId, 1);
                    }
                    else
                    {
                        _processCallCounters[call.ProcessId][(int)beginCallCommand.FunctionId]++;
                    }
                }
            }
        }

        internal ITraceBuilder GetTraceBuilder(ICommand call)
        {
            // A null builder result tells the caller to stop processing the command.
            if (call is null) return null;

            // These commands need to be in here anywhere else and the trace won't discover the profiler version, process type, or anything like that
            if (call is BeginTransactionCommand beginCall)
            {
                // Runs before the switch, so the process type and API key are recorded before the
                // transaction's builder is created and keyed by that type.
                HandleBeginTransactionProcessInfo(beginCall);
            }

            // The growing list of commands that are dealt with inline and therefore don't even have a ongoing associated trace. They are just acted upon and then return
            ITraceBuilder builder = null;
            switch (call.Type)
            {
                // PROCESS_START only sets up process state and produces no builder; a process
                // already known keeps its existing strategy and context.
                case CommandType.PROCESS_START:
                    {
                        if (!IsKnownProcess(call.ProcessId))
                        {
                            InitializeProcess(call.ProcessId);
                        }
                    }
                    break;
                case CommandType.THREAD_START:
                    {
                        // Starts a new builder for the thread. If the key is already tracked,
                        // CreateBuilderForThread returns a fresh builder that is not registered.
                        builder = CreateBuilderForThread(call);
                    }
                    break;
                case CommandType.THREAD_START_2:
                    {
                        if (call is not ThreadStart2Command tsc)
                        {
                            throw new InvalidOperationException("THREAD_START_2 command type was not associated with a ThreadStart2Command instance");
                        }

                        // Packs process id into the upper 32 bits and thread id into the lower 32.
                        // The uint cast keeps a negative thread id from sign-extending over the
                        // process bits. For example, process 5 and thread 7 give 5 * 2^32 + 7 =
                        // 21474836487.
                        var childKey = ((long)tsc.ProcessId << 32) | (uint)tsc.ThreadId;

                        // if we already think this thread is being tracked then we have a problem
                        if (_activeTraceBuilders.ContainsKey(childKey))
                        {
                            throw new InvalidOperationException($"ThreadStart2 command recieved but there was an existing builder for child thread {tsc.ThreadId}");
                        }

                        var parentKey = ((long)tsc.ProcessId << 32) | (uint)tsc.ParentThreadId;
                        // A child thread is only accepted when its parent thread is already
                        // tracked; otherwise the command is rejected with an exception.
                        if (_activeTraceBuilders.ContainsKey(parentKey))
                        {
                            // The key is looked up again under the lock because another stage may
                            // have removed the parent since the unlocked check.
                            lock (_traceBuilderLock)
                            {
                                if (_activeTraceBuilders.TryGetValue(parentKey, out var parentBuilder))
                                {
                                    if (parentBuilder is not MultiThreadedTraceBuilder<TraceDetails> mtb)
                                    {
                                        var shtb = parentBuilder as SingleThreadedTraceBuilder<HttpTraceDetails>;
                                        // The parent's builder becomes multi-threaded, seeded with
                                        // its first current trace, and replaces the parent's own
                                        // entry.
                                        mtb = new MultiThreadedTraceBuilder<TraceDetails>(_configurationProvider, shtb.UniqueKey, shtb.CurrentTraces[0]);
                                        _activeTraceBuilders[parentKey] = mtb;
                                    }

                                    // The child key now shares the parent's builder, so commands
                                    // from either thread land in the same trace.
                                    _activeTraceBuilders[childKey] = mtb;
                                    builder = mtb;
                                }
                            }
                        }
                        else
                        {
                            throw new InvalidOperationException($"ThreadStart2 command recieved but there was no existing parent thread {tsc.ParentThreadId}");
                        }
                    }
                    break;
                case CommandType.THREAD_DESTROY:
                    {
                        // THREAD_DESTROY finalizes and forgets the thread's builder and returns no
                        // builder, so nothing further is applied for it.
                        var key = GetUniqueKey(call);
                        if (_activeTraceBuilders.ContainsKey(key))
                        {
                            lock (_traceBuilderLock)
                            {
                                if (_activeTraceBuilders.TryGetValue(key, out var traceBuilder))
                                {
                                    FinalizeThread(traceBuilder, call.ThreadId);
                                    // Removal is keyed by the thread's key only; for a builder
                                    // shared across several keys, the other entries stay until
                                    // they are destroyed or pruned.
                                    _activeTraceBuilders.Remove(key);
                                }
                            }
                        }
                    }
                    break;
                case CommandType.PROCESS_FREQUENCY:
                    {
                        HandleProcessFrequencyCmd(call);
                    }
                    break;
                case CommandType.END_OF_TRACE:
                    {
                        // Finalizes and delivers every builder of the process, then drops its
                        // context and counters before subscribers are told it ended.
                        FinalizeProcess(call);
                        ProcessEnded?.Invoke(this, call.ProcessId);
                    }
                    break;
                case CommandType.PROCESS_TYPE:
                    {
                        HandleProcessTypeCmd(call);
                    }
                    break;
                case CommandType.PROFILER_SAMPLING:
                    {
                        HandleProfilerSamplingCmd(call);
                    }
                    break;
                case CommandType.PROFILER_VERSION:
                    {
                        HandleProfilerVersionCmd(call);
                    }
                    break;
                default:
                    {
                        // Ordinary trace commands reuse the builder under their key or create one,
                        // initializing the process first when it has never been seen.
                        var key = GetUniqueKey(call);

                        lock (_traceBuilderLock)
                        {
                            if (!_activeTraceBuilders.TryGetValue(key, out builder))
                            {
                                if (!IsKnownProcess(call.ProcessId))
                                {
                                    InitializeProcess(call.ProcessId);
                                }
                                builder = CreateBuilderForThread(call);
                            }
                            else if (!builder.HasMethodCache && _processCaches.TryGetValue(call.ProcessId, out var cache))
                            {
                                // A builder created before the process had a context gets the
                                // method cache attached as soon as one exists.
                                builder.AttachCache(cache.MethodCache);
                            }
                        }
                    }
                    break;
            }

            // A finalized builder cannot take new commands, so it is removed and replaced by a
            // fresh one for this command.
            if (null != builder && builder.Finalized)
            {
                // The only finalized builders in the dictionary should be MultiThreaded, the default and SingleThreaded builders are
                // added after the RemoveFinalizedBuilders call
                if (_activeTraceBuilders.ContainsKey(builder.UniqueKey))
                {
                    lock (_traceBuilderLock)
                    {
                        if (_activeTraceBuilders.ContainsKey(builder.UniqueKey))
                        {
                            _activeTraceBuilders.Remove(builder.UniqueKey);
                        }
                    }
                }

                // The strategy is reapplied first because, for process types sharing one
                // multi-threaded builder, the stored strategy keeps returning the same instance;
                // reapplying creates a new one for the fresh builder.
                ApplyBuilderStrategy(call.ProcessId);

                // In the event of an exception or termination while debugging for instance we often get left with a set of dangling THREAD_END and MODULE_UNLOAD events
                // without a corresponding THREAD_START to clear them, if we simply treat them as if they are a THREAD_START then at least that process can continue as normal
                // so we just reset the builder like if the builder was never started in the first place
                builder = CreateBuilderForThread(call);
            }

            // A discard request drops the builder's current trace; the counter rises only when the
            // builder reports that something was discarded.
            if (null != builder 
                && call.Type == CommandType.DISCARD_TRACE)
            {
                if (_logger.IsEnabled(LogLevel.Trace))
                {
                    _logger.Log(call.UniqueTraceKeyAsText, Agent.Common.Logging.LogLevel.Verbose, $"Discarding trace due to receiving CT_DISCARD_TRACE call");
                }
                if (builder.DiscardCurrentTrace())
                {
                    _tracesDiscardedAsProfilerSampled++;
                }
            }
            return builder;
        }

        internal void ApplyCallToBuilder(ICommand call, ITraceBuilder builder)
        {
            // Each command is cast to the class its type implies; a mismatch throws
            // InvalidCastException, which the callers' catch blocks log.
            switch (call.Type)
            {
                case CommandType.BEGIN_CALL:
                case CommandType.BEGIN_CALL_WITH_LINE_DETAILS:
                    builder.Append((BeginCallCommand)call);
                    break;
                case CommandType.END_CALL:
                    builder.Append((EndCallCommand)call);
                    break;
                case CommandType.SET_INFO:
                    builder.Append((MethodInfoCommand)call);
                    break;
                case CommandType.SET_INFO2:
                    builder.Append((MethodInfo2Command)call);
                    break;
                case CommandType.EXCEPTION_RAISED:
                    builder.Append((ExceptionRaisedCommand)call);
                    break;
                case CommandType.EXCEPTION_RAISED_WITH_DETAILS:
                    builder.Append((ExceptionRaisedWithDetailsCommand)call);
                    break;
                case CommandType.EXCEPTION_UNWIND:
                    builder.Append((UnwindCallCommand)call);
                    break;
                case CommandType.HTTP_INCOMING_REQUEST_INFORMATION:
                    builder.Append((HttpIncomingRequestInformationCommand)call);
                    break;
                case CommandType.HTTP_OUTGOING_REQUEST_INFORMATION:
                    builder.Append((HttpOutgoingRequestInformationCommand)call);
                    break;
                case CommandType.SQL_INFORMAITON:
                    builder.Append((SqlInformationCommand)call);
                    break;
                case CommandType.BEGIN_TRANSACTION:
                    // Unlike the casts above, a mismatch here throws an InvalidOperationException
                    // naming the actual class.
                    if (call is not BeginTransactionCommand beginTransactionCommand)
                    {
                        throw new InvalidOperationException("Expected BeginTransactionCommand but was " + call.GetType().FullName);
                    }
                    builder.BeginTransaction(beginTransactionCommand);
                    break;
                case CommandType.END_TRANSACTION:
                    var endTransactionCommand = (EndTransactionCommand)call;
                    _logger.Log(call.ProcessId.ToString(), Agent.Common.Logging.LogLevel.Verbose, $"Received End Transaction Command: PID {call.ProcessId}, TID: {call.ThreadId}");
                    builder.EndTransaction(endTransactionCommand);
                    break;
                // This case and any type without a case, such as DISCARD_TRACE, change nothing
                // here but still count as applied.
                case CommandType.THREAD_START_2:
                    break;
            }
            _commandsApplied++;
        }

        private bool IsKnownProcess(int processId)
        {
            // Known means a builder strategy exists, so a process whose context was dropped still
            // counts as known.
            return _processBuilderStrategies.ContainsKey(processId);
        }

        private void InitializeProcess(int processId, uint batchCounter = 1)
        {
            // The strategy is chosen from the process type known at this moment; PROCESS_TYPE and
            // on-demand selection can replace it later.
            ApplyBuilderStrategy(processId);
            // A brand-new context expects batch 1 unless a batch counter is supplied, as
            // HandleBatchedCommand does when it meets an unknown process mid-stream.
            InitializeProcessContextCache(processId, batchCounter);
            if (_logger.IsEnabled(LogLevel.Information))
            {
                _logger.Log(processId.ToString(), Agent.Common.Logging.LogLevel.Info, $"Profiler reported process as {_configurationProvider.GetProcessTypeById(processId)}");
            }
        }

        private ProcessContext InitializeProcessContextCache(int processId, uint batchCounter)
        {
            // Any existing context for the id is replaced, which also discards its pending batches
            // and method cache.
            var context = new ProcessContext(_logger, batchCounter);
            _processCaches[processId] = context;
            return context;
        }

        private void UpdateProfilerProcessInfo(int processId, ProcessType processType, string apiKey, string runtimeDetails)
        {
            // Skips the update and its logging when the provider already holds the same process
            // type, key and runtime details.
            if (_configurationProvider.IsProfilerProcessInfoCurrent(processId, processType, apiKey, runtimeDetails))
            {
                return;
            }

            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.Log(processId.ToString(), Agent.Common.Logging.LogLevel.Verbose, $"Applying profiler information for process {processId}: processType:{processType}, apiKey: {apiKey}, runtimeDetails: {runtimeDetails}");
            }
            _configurationProvider.SetProfilerProcessInfo(processId, processType, apiKey, runtimeDetails);
        }

        /// <summary>
        /// Updates the process information with the latest process information that came from the profiler environment variables
        /// </summary>
        private void HandleBeginTransactionProcessInfo(BeginTransactionCommand beginCall)
        {
            // Runtime details are computed but not used; this path passes null for them.
            var processType = DetermineProcessType(beginCall.TechnologyType, beginCall.ProcessType, out _);

            _logger.Log(beginCall.ProcessId.ToString(), Agent.Common.Logging.LogLevel.Verbose, $"Received Begin Transaction Command: PID {beginCall.ProcessId}, TID: {beginCall.ThreadId}, ProcessType: {processType}");

            UpdateProfilerProcessInfo(beginCall.ProcessId, processType, beginCall.ApiKey, null);
        }

        internal ITraceBuilder CreateBuilderForThread(ICommand call)
        {
            // Counts the refusal and returns null, so the command is dropped without creating
            // state.
            if (!CanCreateAnotherTraceBuilder())
            {
                _commandsRejectedTraceBuilderLimit++;
                return null;
            }

            ITraceBuilder builder = null;
            var builderStrategy = SelectBuilderStrategy(call.ProcessId);
            // Uses the process's factory. For shared multi-threaded processes this returns the
            // same instance for every thread.
            builder = builderStrategy(_configurationProvider, GetUniqueKey(call), call.ProcessId, call.ThreadId);

            // The method cache is attached only when the process has a context whose cache is not
            // null.
            if (_processCaches.TryGetValue(call.ProcessId, out var processCache) && processCache.MethodCache != null)
            {
                builder.AttachCache(processCache.MethodCache);
            }

            // The TraceStarted handler is attached only when the builder is first registered, so a
            // shared builder returned again is not subscribed twice.
            if (!_activeTraceBuilders.ContainsKey(builder.UniqueKey))
            {
                lock (_traceBuilderLock)
                {
                    // Each new trace copies the process frequency from the context at start time;
                    // later changes arrive through HandleProcessFrequencyCmd.
                    builder.TraceStarted += (_, trace) =>
                    {
                        if (_processCaches.TryGetValue(trace.ProcessId, out var cache))
                        {
                            trace.Frequency = cache.Frequency;
                        }
                        if (_logger.IsEnabled(LogLevel.Trace))
                        {
                            _logger.Log(builder.UniqueKeyAsText, Agent.Common.Logging.LogLevel.Verbose, $"Starting new trace, identifier is {trace.Key}, frequency is {trace.Frequency}");
                        }
                    };
                    _activeTraceBuilders.Add(builder.UniqueKey, builder);
                    if (_logger.IsEnabled(LogLevel.Trace))
                    {
                        _logger.Log(call.UniqueTraceKeyAsText, Agent.Common.Logging.LogLevel.Verbose, $"Tracking a new thread, grouped as {builder.UniqueKey}");
                    }
                }
            }
            // When the key was already present, this builder is returned without being registered
            // or subscribed.
            return builder;
        }

        internal void RemoveFinalizedBuilders()
        {
            lock (_traceBuilderLock)
            {
                // The finalized entries are listed first and removed afterwards, because a
                // dictionary cannot be changed while it is being enumerated.
                var finalizedBuilders = _activeTraceBuilders.Where(b => b.Value.Finalized).ToList();
                foreach (var finishedBuilder in finalizedBuilders)
                {
                    _activeTraceBuilders.Remove(finishedBuilder.Key);
                }
            }
        }

        private bool CanCreateAnotherTraceBuilder()
        {
            // int.MaxValue means no limit. Otherwise a builder can be added while the count is
            // below the maximum.
            if (_maxActiveTraceBuilders == int.MaxValue || _activeTraceBuilders.Count < _maxActiveTraceBuilders)
            {
                return true;
            }

            // Pruning before refusing lets finalized builders free room. For example, with a
            // maximum of 100, 100 entries and 3 finalized, pruning leaves 97 and the new builder
            // is allowed.
            if (_activeTraceBuilders.Count >= _maxActiveTraceBuilders)
            {
                // A finalized builder can be held here briefly while final command processing or post-processing handoff completes.
                // Recheck before dropping a trace so short diagnostic captures do not appear empty until a maintenance cycle runs.
                RemoveFinalizedBuilders();
            }

            return _activeTraceBuilders.Count < _maxActiveTraceBuilders;
        }

        private long GetUniqueKey(ICommand command)
        {
            // Key choice follows the process type known at this moment, so a command seen before
            // PROCESS_TYPE arrives may be keyed by the process rather than the trace.
            var processType = _configurationProvider.GetProcessTypeById(command.ProcessId);
            switch (processType)
            {
                case ProcessType.IISWorkerProcess: // thread per request
                case ProcessType.DotNetCore:
                case ProcessType.DotNetIIS: // thread per request
                case ProcessType.Ruby:
                case ProcessType.Node:
                case ProcessType.DotNetOWIN:
                case ProcessType.BrowserExtension:
                    // These process types serve each request on its own thread, so each trace gets
                    // its own builder.
                    return command.UniqueTraceKey;
                default:
                    // All other types group every thread of the process under one key and one
                    // builder.
                    return command.UniqueProcessKey;
            }
        }

        private void ApplyBuilderStrategy(int processId)
        {
            // The legacy setting forces single-threaded builders for every process type.
            if (_useLegacyTraceBuilder)
            {
                _processBuilderStrategies[processId] = (configurationProvider, uniqueKey, processId, threadId) =>
                    new SingleThreadedTraceBuilder<HttpTraceDetails>(configurationProvider, uniqueKey, processId, threadId);
            }
            else
            {
                var type = _configurationProvider.GetProcessTypeById(processId);
                switch (type)
                {
                    case ProcessType.DotNetCore:
                        _processBuilderStrategies[processId] = (configurationProvider, uniqueKey, processId, threadId)
                            => new DotNetCoreTraceBuilder<HttpTraceDetails>(configurationProvider, uniqueKey, processId, threadId);
                        break;
                    case ProcessType.IISWorkerProcess:
                    case ProcessType.DotNetIIS:
                    case ProcessType.Ruby:
                    case ProcessType.Node:
                    case ProcessType.DotNetOWIN:
                    case ProcessType.BrowserExtension:
                        _processBuilderStrategies[processId] = (configurationProvider, uniqueKey, processId, threadId)
                            => new SingleThreadedTraceBuilder<HttpTraceDetails>(configurationProvider, uniqueKey, processId, threadId);
                        break;
                    default:
                        // Created once here and returned for every thread of the process, until
                        // the strategy is reapplied.
                        var builder = new MultiThreadedTraceBuilder<TraceDetails>(_configurationProvider, processId, processId, 0);
                        _processBuilderStrategies[processId] = (_, _, _, _) => builder;
                        break;
                }
            }
        }

        private Func<IProcessConfigurationProvider, long, int, int, ITraceBuilder> SelectBuilderStrategy(int processId)
        {
            // we can apply the builder strategy on demand here in case the process type/runtime info was not yet available in the original strategy application
            // the penalty is an extra lookup in the dictionary, which is better than applying the strategy each time
            if (!_processBuilderStrategies.ContainsKey(processId))
            {
                ApplyBuilderStrategy(processId);
            }
            return _processBuilderStrategies[processId];
        }

        private void FinalizeProcess(ICommand call)
        {
            List<long> finalizedBuilders = null;
            var buildersSnapshot = new List<KeyValuePair<long, ITraceBuilder>>();
            lock (_traceBuilderLock)
            {
                // The builders are snapshotted under the lock so finalization, which delivers
                // traces, runs without holding it.
                buildersSnapshot = _activeTraceBuilders.ToList();
            }

            foreach (var item in buildersSnapshot)
            {
                if (item.Value != null && item.Value.ProcessId == call.ProcessId)
                {
                    // A builder shared by several keys appears once per key in the snapshot and is
                    // finalized and delivered for each of them.
                    FinalizeBuilder(item.Value);
                    finalizedBuilders ??= new List<long>();
                    finalizedBuilders.Add(item.Key);
                }
            }

            if (finalizedBuilders != null)
            {
                // Keys are removed under the lock in a second pass, after all finalization has
                // run.
                lock (_traceBuilderLock)
                {
                    foreach (var key in finalizedBuilders)
                    {
                        _activeTraceBuilders.Remove(key);
                    }
                }
            }
            // Context and counters go, but the builder strategy stays, so the process is still
            // treated as known if commands with its id arrive again.
            if (_processCaches.ContainsKey(call.ProcessId))
            {
                _processCaches.Remove(call.ProcessId);
            }
            if (_processCallCounters.ContainsKey(call.ProcessId))
            {
                _processCallCounters.Remove(call.ProcessId);
            }
            if (_processCommandCounters.ContainsKey(call.ProcessId))
            {
                _processCommandCounters.Remove(call.ProcessId);
            }

            _logger.Log(call.ProcessId.ToString(), Agent.Common.Logging.LogLevel.Info, $"Process {call.ProcessId} has exited");
        }

        private void FinalizeThread(ITraceBuilder traceBuilder, int threadId)
        {
            if (traceBuilder == null)
            {
                return;
            }

            // Nothing is done for a builder that is already finalized and has no completed bundles
            // waiting.
            if (traceBuilder.Finalized && !traceBuilder.HasCompletedBundles)
            {
                return;
            }

            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.Log(traceBuilder.UniqueKeyAsText, Agent.Common.Logging.LogLevel.Verbose, $"Finalizing thread {threadId}, group is {traceBuilder.UniqueKey}");
            }
            // After the thread's trace is finalized, whatever it completed is delivered straight
            // away.
            traceBuilder.FinalizeThread(threadId, true);
            DeliverCompletedTraces(traceBuilder);
        }

        private void FinalizeBuilder(ITraceBuilder traceBuilder)
        {
            if (traceBuilder == null)
            {
                return;
            }

            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.Log(traceBuilder.UniqueKeyAsText, Agent.Common.Logging.LogLevel.Verbose, $"Finalizing all threads for builder {traceBuilder.UniqueKey}");
            }
            // Finalizes every thread's trace in the builder, then delivers the completed bundles.
            traceBuilder.FinalizeAll();
            DeliverCompletedTraces(traceBuilder);
        }

        /// <summary>
        /// this is a command that went defunct and is no longer being sent from the profiler as it is actually handled by the ProfilerEnvironment command, we just ignore it now
        /// </summary>
        private void HandleProfilerSamplingCmd(ICommand call)
        {
            if (_logger.IsEnabled(LogLevel.Trace))
            {
                _logger.Log(call.UniqueTraceKeyAsText, Agent.Common.Logging.LogLevel.Verbose, $"Ignoring ProfilerSamplingCmd for process {call.ProcessId} because the profiler should no longer be sending this command");
            }
        }

        private void HandleProcessTypeCmd(ICommand call)
        {
            ProcessType? processType = null;
            if (call is ProcessTypeCommand processTypeCommand)
            {
                // Also yields the runtime details, which are stored with the process info below.
                processType = DetermineProcessType(processTypeCommand.TechnologyType, processTypeCommand.ProcessType, out var runtimeDetails);
                if (_logger.IsEnabled(LogLevel.Debug))
                {
                    _logger.Log(GetUniqueKey(call).ToString(), Agent.Common.Logging.LogLevel.Debug, $"Received Process Type Command, ProcessId: {processTypeCommand.ProcessId}, Technology: '{processTypeCommand.TechnologyType}', ProcessType: '{processTypeCommand.ProcessType}', setting process type to be: {processType}");
                }

                if (processType.HasValue)
                {
                    UpdateProfilerProcessInfo(processTypeCommand.ProcessId, processType.Value, processTypeCommand.ApiKey, runtimeDetails);
                    // The strategy is reapplied after the provider learns the new type, so
                    // builders created from now on match it; builders already active are left as
                    // they are.
                    ApplyBuilderStrategy(call.ProcessId);
                }
                else
                {
                    _logger.Log(GetUniqueKey(call).ToString(), Agent.Common.Logging.LogLevel.Error, $"Unable to update 'ProcessType' from cmd, ProcessId: {processTypeCommand.ProcessId}, Technology: '{processTypeCommand.TechnologyType}', ProcessType: '{processTypeCommand.ProcessType}'");
                }
            }
        }

        private void HandleProfilerVersionCmd(ICommand call)
        {
            if (call is ProfilerVersionCommand profilerVersionCommand)
            {
                // Records the profiler version together with this agent's version, OS and
                // architecture as metadata on the process.
                _configurationProvider.SetMetadataToProcess(call.ProcessId, "ProfilerVersion", profilerVersionCommand.ProfilerVersion);
                _configurationProvider.SetMetadataToProcess(call.ProcessId, "AgentVersion", MetadataHelper.AgentVersion);
                _configurationProvider.SetMetadataToProcess(call.ProcessId, "OS", MetadataHelper.OSName);
                _configurationProvider.SetMetadataToProcess(call.ProcessId, "Architecture", MetadataHelper.Architecture);
                var config = _configurationProvider.GetConfigurationForProcess(profilerVersionCommand.ProcessId);
                if (config != null)
                {
                    // The monitor is only touched when the provider already holds a configuration
                    // for the process.
                    profiledApplicationMonitor.Touch(profilerVersionCommand.ProcessId, config.Identifier);
                }
            }
        }

        internal ProcessType DetermineProcessType(string technologyType, string processTypeText, out string runtimeDetails)
        {
            // Runtime details stay empty unless a .NET technology string supplies them.
            runtimeDetails = string.Empty;
            if (technologyType != null)
            {
                // The .NET test ignores case, but the two prefix checks below are case-sensitive,
                // so text such as '.net core 6' falls through to the map lookup.
                var lowerTechnologyText = technologyType.ToLowerInvariant();
                if (lowerTechnologyText.StartsWith(".net"))
                {
                    // For example, '.NET CORE 6.0.1' yields DotNetCore with runtime details
                    // '6.0.1', the text after the 10-character prefix.
                    if (technologyType.StartsWith(".NET CORE "))
                    {
                        runtimeDetails = technologyType.Substring(10);
                        return ProcessType.DotNetCore;
                    }
                    // For example, '.NET Framework 4.8' yields IISWorkerProcess with runtime
                    // details '4.8', the text after the 15-character prefix.
                    if (technologyType.StartsWith(".NET Framework "))
                    {
                        runtimeDetails = technologyType.Substring(15);
                        return ProcessType.IISWorkerProcess;
                    }

                    // An unmapped process type text leaves pType at the enum's default value,
                    // which is then returned.
                    _dotNetProcessTypeMap.TryGetValue(processTypeText, out ProcessType pType);
                    // Drops the first five characters, so '.NET 4.7' gives '4.7'; a string of five
                    // characters or fewer is kept whole.
                    runtimeDetails = technologyType.Length > 5 ? technologyType.Substring(5) : technologyType;
                    return pType;
                }
                else if (lowerTechnologyText == "ruby")
                {
                    // Ruby and Node.js are matched by the whole technology string, ignoring case.
                    return ProcessType.Ruby;
                }
                else if (lowerTechnologyText == "node.js")
                {
                    return ProcessType.Node;
                }
                else if (Enum.TryParse(processTypeText, out ProcessType parsedType))
                {
                    // Any other technology falls back to parsing the process type text as a
                    // ProcessType name.
                    return parsedType;
                }
                // Unparseable text defaults to a standalone .NET process.
                return ProcessType.DotNetSA;
            }
            else
            {
                // With no technology string, only the process type text can decide, and it falls
                // back to DotNetSA.
                if (Enum.TryParse(processTypeText, out ProcessType parsedType))
                {
                    return parsedType;
                }
                // if we haven't been able to determine what this process is after all that then just return the default
                return ProcessType.DotNetSA;
            }
        }

        /// <summary>
        /// A frequency change updates the process context and then every current trace in every
        /// active builder of that process.
        /// </summary>
        private void HandleProcessFrequencyCmd(ICommand call)
        {
            if (call is ProcessFrequencyCommand freqCmd)
            {
                // A frequency can arrive before any other command for the process; the process is
                // then initialized with a fresh context expecting batch 1.
                if (!_processCaches.ContainsKey(call.ProcessId))
                {
                    InitializeProcess(call.ProcessId);
                }
                // Nothing changes when the frequency is the same, so repeated commands do not walk
                // every builder.
                if (_processCaches[call.ProcessId].Frequency != freqCmd.Frequency)
                {
                    _logger.Log(GetUniqueKey(call).ToString(), Agent.Common.Logging.LogLevel.Info, $"Applying frequency update for process {freqCmd.ProcessId} from {_processCaches[call.ProcessId].Frequency} to {freqCmd.Frequency}");
                    // The context is updated first, so traces started later pick up the new value
                    // through the TraceStarted handler.
                    _processCaches[call.ProcessId].Frequency = freqCmd.Frequency;
                    List<KeyValuePair<long, ITraceBuilder>> activeBuilders = null;
                    lock (_traceBuilderLock)
                    {
                        activeBuilders = _activeTraceBuilders.ToList();
                    }
                    // The iteration runs over a snapshot taken under the lock, so the per-trace
                    // updates happen without holding it.
                    foreach (var b in activeBuilders)
                    {
                        if (b.Value == null || b.Value.ProcessId != call.ProcessId)
                        {
                            continue;
                        }
                        foreach (var t in b.Value.CurrentTraces)
                        {
                            if (t != null)
                            {
                                t.Frequency = freqCmd.Frequency;
                            }
                        }
                    }
                }
            }
        }

        private async Task PeriodicallyTerminateLongRunningTraces(CancellationToken token)
        {
            using PeriodicTimer ticker = new(TimeSpan.FromMinutes(1));
            // Ticks once a minute. Failures are logged and the next tick retries, while
            // cancellation ends the stage.
            while (await ticker.WaitForNextTickAsync(token))
            {
                try
                {
                    TerminateLongRunningTraces();
                }
                catch (Exception e)
                {
                    _logger.LogException(e);
                }
            }
        }

        /// <summary>
        /// Checks every live trace against each limit filter. At most one trace per builder is
        /// terminated per filter in each pass; null and finalized traces are skipped.
        /// </summary>
        internal void TerminateLongRunningTraces()
        {
            // Timed only so the debug log can report how long a pass that terminated something
            // took.
            Stopwatch stopwatch = new();
            stopwatch.Start();
            var discarded = 0;
            List<KeyValuePair<long, ITraceBuilder>> activeBuilders = null;
            lock (_traceBuilderLock)
            {
                // Works on a snapshot, so builders added or removed during the pass do not disturb
                // the iteration.
                activeBuilders = _activeTraceBuilders.ToList();
            }
            foreach (var b in activeBuilders)
            {
                var traces = b.Value.CurrentTraces;
                foreach (var f in _traceLimitFilters)
                {
                    foreach (var trace in traces)
                    {
                        if (trace == null || trace.Finalized)
                            continue;

                        // A null result counts as acceptance; only an explicit failure terminates.
                        var filterResult = f.Accept(trace);

                        if (null != filterResult && filterResult.Success == false)
                        {
                            if (_logger.IsEnabled(LogLevel.Debug))
                            {
                                _logger.Log(b.Value.UniqueKeyAsText, Agent.Common.Logging.LogLevel.Debug, $"Forcing finalize of trace builder {b.Key} due to reaching threshold: {filterResult.Reason}");
                            }
                            // The whole thread's trace is terminated, not only this trace entry,
                            // and the filter's termination reason is passed on.
                            TerminateThreadTrace(b.Value, trace.ThreadId, filterResult.TerminationReason, DateTime.UtcNow.Ticks);
                            discarded++;
                            // Moves on to the next filter for the same builder. For example, if
                            // both filters reject a trace, it is terminated once per filter in the
                            // same pass.
                            break;
                        }
                    }
                }
            }
            stopwatch.Stop();
            if (discarded > 0)
            {
                _logger.LogDebug($"Terminated {discarded} long running traces, took {stopwatch.ElapsedMilliseconds}ms");
            }
        }

        private void TerminateThreadTrace(ITraceBuilder traceBuilder, int threadId, TerminationReason terminationReason, long timestamp)
        {
            if (traceBuilder == null)
            {
                return;
            }

            _logger.Log(traceBuilder.UniqueKeyAsText, Agent.Common.Logging.LogLevel.Info, $"Terminating thread, group is {traceBuilder.UniqueKey}, reason is {terminationReason}");
            // Termination is followed at once by delivery, so the cut-short trace is handed off in
            // the same pass.
            traceBuilder.TerminateThread(threadId, terminationReason, timestamp);
            DeliverCompletedTraces(traceBuilder);
        }

        internal void DeliverCompletedTraces(ITraceBuilder traceBuilder)
        {
            // Returns quietly when the builder has nothing completed.
            if (!traceBuilder.TryTakeCompletedBundles(out var details))
            {
                return;
            }

            foreach (var detail in details)
            {
                // Counted with an interlocked increment per delivered bundle, since delivery can
                // run from the intake stage or the termination stage.
                Interlocked.Increment(ref _tracesProcessed);
                _postProcessingManager.Deliver(detail);
            }
        }

        private static bool IsValidPacket(ReadOnlyMemory<byte> payload)
        {
            // The first two bytes, read as a signed 16-bit value in the machine's byte order, must
            // equal the packet's total length. For example, a 24-byte packet must start with 24. A
            // packet longer than 32767 bytes can never pass this check.
            return BitConverter.ToInt16(payload.Span[..2]) == payload.Length;
        }

        public string DebugDump(string dumpFolderPath)
        {
            try
            {
                // The folder argument is optional, and an empty value gets a fresh folder under
                // the system temp path.
                if (string.IsNullOrEmpty(dumpFolderPath))
                {
                    // With no folder given, a random temp folder name is used with every '.'
                    // removed from the name.
                    dumpFolderPath = Path.Combine(Path.GetTempPath(), Path.ChangeExtension(Path.GetRandomFileName(), string.Empty).Replace(".", string.Empty));
                }

                if (!Directory.Exists(dumpFolderPath))
                {
                    Directory.CreateDirectory(dumpFolderPath);
                }

                List<ITraceBuilder> builders;
                lock (_traceBuilderLock)
                {
                    // The builders are copied under the lock, then written out without holding it.
                    builders = _activeTraceBuilders.Select(b => b.Value).ToList();
                }

                foreach (var builder in builders)
                {
                    // Builders without key text are skipped, because their folder name would be
                    // empty.
                    if (!string.IsNullOrEmpty(builder.UniqueKeyAsText))
                    {
                        // One subfolder per builder, with ':' replaced by '-' in its key text so
                        // it forms a usable path.
                        var key = Path.Combine(dumpFolderPath, builder.UniqueKeyAsText.Replace(":", "-"));
                        if (!Directory.Exists(key))
                        {
                            Directory.CreateDirectory(key);
                        }
                        // CurrentTraces is copied before the traces are written.
                        var traces = new List<ITraceDetails>(builder.CurrentTraces);
                        foreach (var trace in traces)
                        {
                            if (trace != null)
                            {
                                var path = Path.Combine(key, trace.Key.Replace(":", "-") + ".fragment");
                                try
                                {
                                    // Each trace is written to its own .fragment file; a failed
                                    // write is logged and the remaining traces are still written.
                                    File.WriteAllBytes(path, TraceDetailsWriter.Write(trace, 10));
                                }
                                catch (Exception e)
                                {
                                    _logger.LogException(e);
                                }
                            }
                        }
                    }
                }

                // Returns the folder actually used, including a generated one; null means the dump
                // as a whole failed.
                return dumpFolderPath;
            }
            catch (Exception e)
            {
                _logger.LogException(e);
                return null;
            }
        }

        /// <summary>
        /// Five seconds expressed in Stopwatch ticks, the minimum gap between profiler input
        /// progress logs.
        /// </summary>
        private static readonly long PipelineProgressLogIntervalTicks = Stopwatch.Frequency * 5L;
    }
}
