using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace Mindscape.Elrolix.Agent.Trace
{
    /// <summary>
    /// The trace volume will be preserved at the expense of creating additional traces in the grouping
    /// </summary>
    public class MultiThreadedTraceBuilder<T> : TraceBuilderBase<T> where T : TraceDetails
    {
        #region Fields
        private ITraceDetails _rootTrace;
        private readonly Dictionary<int, ITraceDetails> _currentTraces = new Dictionary<int, ITraceDetails>();
        private int _sequenceNo = 1;
        #endregion Fields

        /// <summary>
        /// Create an instance of the trace builder
        /// </summary>
        /// <param name="configurationProvider"></param>
        /// <param name="uniqueTraceKey"></param>
        /// <param name="processId"></param>
        /// <param name="threadId"></param>
        public MultiThreadedTraceBuilder(IProcessConfigurationProvider configurationProvider, long uniqueTraceKey, int processId, int threadId)
            : base(configurationProvider, uniqueTraceKey, processId)
        {
            // Sequence numbers start at 1 and increase for every trace this builder creates.
            _rootTrace = (ITraceDetails)CreateDetailInstance(threadId, _sequenceNo++, null);
            _currentTraces.Add(threadId, _rootTrace);
        }

        /// <summary>
        /// Create an instance of the trace builder
        /// </summary>
        /// <param name="configurationProvider"></param>
        /// <param name="uniqueTraceKey"></param>
        /// <param name="rootTrace"></param>
        public MultiThreadedTraceBuilder(IProcessConfigurationProvider configurationProvider, long uniqueTraceKey, ITraceDetails rootTrace)
            : base(configurationProvider, uniqueTraceKey, 0)
        {
            if (rootTrace == null)
            {
                // A root trace is required here, because its thread id and process id seed the
                // builder.
                throw new ArgumentNullException("rootTrace");
            }

            _rootTrace = rootTrace;
            _currentTraces.Add(rootTrace.ThreadId, rootTrace);
            // The process id passed to the base is 0 and is replaced with the one from the root
            // trace.
            ProcessId = rootTrace.ProcessId;
        }

        /// <summary>
        /// The traces that are currently being built
        /// </summary>
        public override ITraceDetails[] CurrentTraces => _currentTraces.Values.ToArray();

        /// <summary>
        /// The threads that have spawned from the primary thread which have been added to this trace
        /// </summary>
        public override List<TraceDetails> Threads
        {
            get
            {
                // Traces that are not TraceDetails, or are null, are left out of this list.
                return _currentTraces
                    .Select(kvp => kvp.Value)
                    .OfType<TraceDetails>()
                    .ToList();
            }
        }

        /// <summary>
        /// Discard the trace that is currently being built, unless it is participating in a transaction
        /// The actual root trace being transmitted will not be discarded here
        /// </summary>
        public override bool DiscardCurrentTrace()
        {
            // Returns true only the first time the root is marked; later calls return false.
            if (_rootTrace != null && !_rootTrace.Discard)
            {
                _rootTrace.Discard = true;
                return true;
            }

            return false;
        }

        #region Methods

        /// <summary>
        /// Handle a begin call occurring
        /// </summary>
        /// <param name="command"></param>
        /// <param name="method"></param>
        protected override void Apply(BeginCallCommand command, ProfiledMethodInfo method)
        {
            if (command == null || method == null)
            {
                return;
            }

            // The indexer throws KeyNotFoundException for a thread that has no entry, so
            // EnsureCurrentTrace has to run for this thread first.
            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }

            // A finished trace on a thread that makes a new call is moved to a negative key so it
            // is kept, and the thread gets a new trace with the next sequence number.
            if (currentTrace.Finalized)
            {
                // Picks a key below every existing key and below 0; with keys {7, 12} it is -1,
                // and with {-1, 7} it is -2. Real thread ids are never overwritten.
                var currentKey = Math.Min(0, _currentTraces.Min(t => t.Key)) - 1;

                _currentTraces[currentKey] = currentTrace;
                _currentTraces[command.ThreadId] = (ITraceDetails)CreateDetailInstance(command.ThreadId, Interlocked.Increment(ref _sequenceNo), null);
                currentTrace = _currentTraces[command.ThreadId];
            }

            // The operation id is applied before the call is recorded, even when the call then
            // turns out to be empty.
            ApplyOperationId(currentTrace, command);

            var profiledMethodCall = command.GetProfiledMethodCall();

            if (profiledMethodCall == null)
            {
                return;
            }

            if (method.Source.HasValue)
            {
                profiledMethodCall.Source = method.Source.Value;
            }

            // The call and its method are recorded, and the call is pushed so the matching end
            // call can pop it.
            currentTrace.Add((ProfiledCall)profiledMethodCall);
            currentTrace.Add(method);
            currentTrace.Push(profiledMethodCall);
        }


        /// <summary>
        /// Handle an end call occurring
        /// </summary>
        /// <param name="command"></param>
        protected override void Apply(EndCallCommand command)
        {
            if (command == null)
            {
                return;
            }

            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }

            // The pop can mark the trace as finalized, which is checked right after.
            currentTrace.Pop(command.FunctionId, command.IsTail, command.Timestamp, command.GetBinaryReturnValue());

            if (currentTrace.Finalized)
            {
                // Not forced: when every trace on every thread is done, the whole builder is
                // finalized.
                FinalizeThread(command.ThreadId, false);
            }
        }

        /// <summary>
        /// Handle an exception being raised
        /// </summary>
        /// <param name="command"></param>
        protected override void Apply(ExceptionRaisedCommand command)
        {
            if (command == null)
            {
                return;
            }

            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }

            AttachException(currentTrace, command);
        }

        /// <summary>
        /// Handle an exception being raised
        /// </summary>
        /// <param name="command"></param>
        protected override void Apply(ExceptionRaisedWithDetailsCommand command)
        {
            if (command == null)
            {
                return;
            }

            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }

            AttachException(currentTrace, command);
        }

        /// <summary>
        /// Handle an exception being raised
        /// </summary>
        /// <param name="command"></param>
        protected override void Apply(UnwindCallCommand command)
        {
            if (command == null)
            {
                return;
            }

            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }

            ApplyLegacyExceptionSearch(currentTrace, command.FunctionId, command.Timestamp);
        }

        /// <summary>
        /// Handle an http payload (http.request or http.response).
        /// Currently, attaches the url to the current trace.
        /// </summary>
        /// <param name="command"></param>
        protected override void Apply(HttpIncomingRequestInformationCommand command)
        {
            if (command == null)
            {
                return;
            }
            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            // Ghost traces do not take HTTP details.
            if (currentTrace == null || currentTrace is GhostTraceDetails)
            {
                return;
            }

            // A plain trace is rebuilt as an HTTP trace that keeps its calls, methods, queries,
            // external calls, exceptions and open calls.
            HttpTraceDetails httpTraceDetails = currentTrace as HttpTraceDetails;
            if (httpTraceDetails == null)
            {
                var httpTrace = new HttpTraceDetails(currentTrace.ProcessId, currentTrace.ThreadId, currentTrace.SequenceNo, currentTrace.ApiKey)
                {
                    Frequency = currentTrace.Frequency,
                    Timestamp = currentTrace.Timestamp,
                    TerminationReason = currentTrace.TerminationReason,
                    OperationId = currentTrace.OperationId,
                    OperationIdConflict = currentTrace.OperationIdConflict
                };
                httpTrace.Calls.AddRange(currentTrace.Calls);
                httpTrace.Methods.AddRange(currentTrace.Methods);
                httpTrace.Queries.AddRange(currentTrace.Queries);
                httpTrace.ExternalCalls.AddRange(currentTrace.ExternalCalls);
                httpTrace.Exceptions.AddRange(currentTrace.Exceptions);
                var openCalls = ((TraceDetails)currentTrace).CopyCallStack();
                for (var i = openCalls.Count - 1; i >= 0; i--)
                {
                    httpTrace.Push(openCalls[i]);
                }

                // The copy replaces the original for this thread, and also as the root if the
                // original was the root.
                _currentTraces[command.ThreadId] = httpTrace;
                if (_rootTrace == currentTrace)
                {
                    _rootTrace = httpTrace;
                }
                httpTraceDetails = _currentTraces[command.ThreadId] as HttpTraceDetails;
            }
            UpdateHttpInformation(httpTraceDetails, command);
        }

        protected override void Apply(HttpOutgoingRequestInformationCommand command)
        {
            if (command == null)
            {
                return;
            }
            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }
            AttachHttpInformation(currentTrace, command);
        }

        protected override void Apply(SqlInformationCommand command)
        {
            if (command == null)
            {
                return;
            }
            ITraceDetails currentTrace = _currentTraces[command.ThreadId];

            if (currentTrace == null)
            {
                return;
            }
            AttachSqlInformation(currentTrace, command);
        }

        protected override void EnsureCurrentTrace(CommandBase command)
        {
            if (command == null)
            {
                return;
            }

            // With no root yet, an existing trace on this thread becomes the root; otherwise a new
            // one is created.
            if (_rootTrace == null)
            {
                if (_currentTraces.ContainsKey(command.ThreadId) && _currentTraces[command.ThreadId] != null)
                {
                    _rootTrace = _currentTraces[command.ThreadId];
                }
                else
                {
                    _rootTrace = (ITraceDetails)CreateDetailInstance(command.ThreadId, _sequenceNo++, null);

                    if (_rootTrace == null)
                    {
                        // A null entry records that no trace could be created, so later commands
                        // on this thread return early.
                        _currentTraces[command.ThreadId] = null;

                        return;
                    }

                    _currentTraces[command.ThreadId] = _rootTrace;
                }
            }

            // A root with thread id 0 was created before its thread was known; it is moved from
            // key 0 to the real thread id and reported as started once.
            if (_rootTrace.ThreadId == 0)
            {
                _rootTrace.ThreadId = command.ThreadId;
                if (_currentTraces.ContainsKey(0))
                {
                    _currentTraces.Remove(0);
                }
                // Add throws if this thread already has an entry under its own id.
                _currentTraces.Add(command.ThreadId, _rootTrace);

                OnTraceStarted(_rootTrace);
            }
            else
            {
                // Other threads get their own trace, numbered after the root, and use the root's
                // frequency.
                if (!_currentTraces.TryGetValue(command.ThreadId, out ITraceDetails trace) || trace == null)
                {
                    // Uses Interlocked even though the rest of the dictionary is updated without a
                    // lock.
                    var seqNo = Interlocked.Increment(ref _sequenceNo);
                    var currentTrace = CreateDetailInstance(command.ThreadId, seqNo, null);

                    if (currentTrace == null)
                    {
                        _currentTraces[command.ThreadId] = null;

                        return;
                    }

                    currentTrace.Frequency = _rootTrace.Frequency;
                    _currentTraces[command.ThreadId] = currentTrace;
                }
            }
        }

        /// <summary>
        /// Mark the builder as starting a transaction session
        /// </summary>
        /// <param name="command"></param>
        public override void BeginTransaction(BeginTransactionCommand command)
        {
            if (_rootTrace != null)
            {
                _rootTrace.InTransaction = true;
            }
        }

        /// <summary>
        /// Finalize the transaction
        /// </summary>
        public override void EndTransaction(EndTransactionCommand command)
        {
            if (command == null || _rootTrace == null)
            {
                return;
            }

            // Only the thread that owns the root can end the transaction, and only after one has
            // begun; otherwise an exception is thrown.
            if (command.ThreadId != _rootTrace.ThreadId)
            {
                throw new InvalidOperationException($"Builder root thread (id:{_rootTrace.ThreadId}) does not match the thread which is ending the transaction (id:{command.ThreadId})");
            }

            if (!_rootTrace.InTransaction)
            {
                throw new InvalidOperationException("Builder root is not participating in a transaction");
            }

            FinalizeAll();
        }

        /// <summary>
        /// A unit of work on a thread has been terminated prematurely (i.e. exception)
        /// </summary>
        /// <param name="threadId"></param>
        /// <param name="terminationReason"></param>
        public override void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp)
        {
            // Threads with no trace are ignored.
            if (!_currentTraces.TryGetValue(threadId, out ITraceDetails existingTrace) || existingTrace == null)
            {
                return;
            }

            // Read before FinalizeAll, so the matching replacement can be found again afterwards.
            var rootTraceThreadId = _rootTrace.ThreadId;

            // Every live trace is turned into a ghost before completion, so work still running
            // after the termination goes into the replacements.
            var replacementTraces = _currentTraces
                .Where(kvp => kvp.Value != null)
                .Select(kvp => new { kvp.Key, IsRoot = kvp.Value == _rootTrace, Trace = TerminateAndConvertToGhost(kvp.Value, terminationReason, timestamp) })
                .ToArray();

            FinalizeAll();

            foreach (var replacement in replacementTraces)
            {
                // Replacements are kept under the key of the trace they replace.
                _currentTraces[replacement.Key] = replacement.Trace;

                if (replacement.IsRoot && rootTraceThreadId == replacement.Trace.ThreadId)
                {
                    _rootTrace = replacement.Trace;
                }
            }

            // Resets the builder so the ghost traces can be completed by a later FinalizeAll.
            Finalized = false;
        }

        /// <summary>
        /// Finalize the thread that was shutdown due to a trace addition
        /// </summary>
        /// <param name="threadId"></param>
        /// <param name="forced">Has the finalization process been explicitly invoked?</param>
        public override void FinalizeThread(int threadId, bool forced = false)
        {
            _currentTraces.TryGetValue(threadId, out ITraceDetails threadTrace);
            if (threadTrace != null)
            {
                threadTrace.Finalized = true;
            }

            // The builder finalizes only when every trace, including those on other threads, is
            // finalized or null.
            if (_rootTrace != null && _currentTraces.Values.All(trace => trace == null || trace.Finalized))
            {
                FinalizeAll();
            }
        }

        /// <summary>
        /// Finalize the builder to be ready to give to the worker for processing
        /// </summary>
        public override void FinalizeAll()
        {
            if (_rootTrace == null)
            {
                return;
            }

            if (!Finalized)
            {
                // Double-checked under the lock so Complete runs at most once, even if several
                // threads finish at the same time.
                lock (_finalizationLock)
                {
                    if (!Finalized)
                    {
                        // The root is completed with the other threads' traces, oldest timestamp
                        // first.
                        Complete(_rootTrace, _currentTraces.Values.Where(trace => trace != null && trace != _rootTrace).OrderBy(trace => trace.Timestamp).ToList());

                        Finalized = true;
                    }
                }
            }
        }
        #endregion
    }
}
