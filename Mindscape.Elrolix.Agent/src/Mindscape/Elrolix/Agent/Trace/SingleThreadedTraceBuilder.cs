/*
 * Builds the trace for one thread by applying profiler commands to a single current trace held in
 * _currentTrace. These commands cover call begin and end, exceptions, unwinds, HTTP details and
 * SQL details. Each Apply handler ignores a command that is null, arrives while no trace exists,
 * or names another thread, and otherwise delegates to base-class helpers. EnsureCurrentTrace
 * creates a trace on demand with a sequence number from a counter shared by every instance with
 * the same T. FinalizeThread and FinalizeAll complete the trace, set Finalized and clear the
 * field.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace
{
    public class SingleThreadedTraceBuilder<T> : TraceBuilderBase<T> where T : TraceDetails
    {
        internal const int SequenceNumberThreshold = 2000000;
        /// <summary>
        /// Static in a generic class, so there is one counter per closed type T. It is advanced
        /// through TraceSequence.Next by reference and set directly by ResetSequence.
        /// </summary>
        private static int _sequenceNo;

        protected ITraceDetails _currentTrace;
        protected int _threadId;

        public SingleThreadedTraceBuilder(IProcessConfigurationProvider configurationProvider, long uniqueTraceKey, int processId, int threadId) : base(configurationProvider, uniqueTraceKey, processId)
        {
            _threadId = threadId;
        }

        /// <summary>
        /// Always a one-element array, whose element is null when no trace exists.
        /// </summary>
        public override ITraceDetails[] CurrentTraces => new[] { _currentTrace };

        public override List<TraceDetails> Threads
        {
            get
            {
                // A ghost trace, left by TerminateThread, is not reported as a thread.
                if (_currentTrace is GhostTraceDetails)
                {
                    return new List<TraceDetails>();
                }

                return new List<TraceDetails> { (TraceDetails)_currentTrace };
            }
        }

        /// <summary>
        /// Returns true only for the call that actually marks the trace. It returns false when
        /// there is no trace or the trace was already discarded.
        /// </summary>
        public override bool DiscardCurrentTrace()
        {
            if (_currentTrace != null && !_currentTrace.Discard)
            {
                _currentTrace.Discard = true;
                return true;
            }

            return false;
        }

        protected override void Apply(BeginCallCommand command, ProfiledMethodInfo method)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            // Runs before the call check, so the operation id is applied even when no profiled
            // call can be built from the command.
            ApplyOperationId(_currentTrace, command);

            var call = command.GetProfiledMethodCall();

            if (call == null)
            {
                return;
            }

            // The call is recorded in the trace and then pushed, so a later EndCallCommand can pop
            // it by FunctionId. The method's Source replaces the call's source only when it has a
            // value.
            _currentTrace.Add((ProfiledCall)call);

            if (method != null)
            {
                _currentTrace.Add(method);
                if (method.Source.HasValue)
                {
                    call.Source = method.Source.Value;
                }
            }

            _currentTrace.Push(call);
        }

        protected override void Apply(EndCallCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            _currentTrace.Pop(command.FunctionId, command.IsTail, command.Timestamp, command.GetBinaryReturnValue());

            // When popping leaves the trace finalized, a non-forced finalize completes it and
            // clears _currentTrace. Commands after that are ignored until a new trace is ensured.
            if (_currentTrace.Finalized)
            {
                FinalizeThread(command.ThreadId, false);
            }
        }

        protected override void Apply(ExceptionRaisedCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            AttachException(_currentTrace, command);
        }

        protected override void Apply(ExceptionRaisedWithDetailsCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            AttachException(_currentTrace, command);
        }

        protected override void Apply(UnwindCallCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            ApplyLegacyExceptionSearch(_currentTrace, command.FunctionId, command.Timestamp);
        }

        protected override void Apply(HttpIncomingRequestInformationCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            if (_currentTrace is HttpTraceDetails http)
            {
                UpdateHttpInformation(http, command);
            }
        }

        protected override void Apply(HttpOutgoingRequestInformationCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            AttachHttpInformation(_currentTrace, command);
        }

        protected override void Apply(SqlInformationCommand command)
        {
            if (command == null || _currentTrace == null || command.ThreadId != _threadId)
            {
                return;
            }

            AttachSqlInformation(_currentTrace, command);
        }

        protected override void EnsureCurrentTrace(CommandBase command)
        {
            if (_currentTrace == null)
            {
                // The thread check throws only while no trace exists. Once a trace is present,
                // mismatched commands are filtered silently by the Apply handlers.
                if (_threadId != command.ThreadId)
                {
                    throw new InvalidOperationException(
                        $"Thread mismatch, expected {_threadId} but command specified {command.ThreadId}");
                }

                // An ApiKey is passed only for a BeginTransactionCommand; any other command
                // creates the trace with a null key.
                var begin = command as BeginTransactionCommand;
                var seqNo = TraceSequence.Next(ref _sequenceNo);
                _currentTrace = (ITraceDetails)CreateDetailInstance(command.ThreadId, seqNo, begin?.ApiKey);
            }
        }

        internal static void ResetSequence(int sequenceNo = 0)
        {
            Interlocked.Exchange(ref _sequenceNo, sequenceNo);
        }

        public override void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp)
        {
            if (_currentTrace == null)
            {
                return;
            }

            // The ghost is built from the live trace before FinalizeThread completes that trace
            // and nulls the field. The ghost is stored afterwards, so later commands land on it.
            var trace = TerminateAndConvertToGhost(_currentTrace, terminationReason, timestamp);

            FinalizeThread(threadId, true);

            _currentTrace = trace;
        }

        public override void BeginTransaction(BeginTransactionCommand command)
        {
            // Clearing first forces EnsureCurrentTrace to create a fresh trace. Any previous trace
            // is dropped without Complete being called.
            _currentTrace = null;
            EnsureCurrentTrace(command);

            if (_currentTrace != null)
            {
                _currentTrace.InTransaction = true;
            }
        }

        public override void EndTransaction(EndTransactionCommand command)
        {
            // A trace not started by BeginTransaction is discarded rather than completed. With no
            // trace, or an in-transaction trace, FinalizeThread runs and throws on a thread
            // mismatch.
            if (_currentTrace != null && !_currentTrace.InTransaction)
            {
                DiscardCurrentTrace();
                return;
            }

            FinalizeThread(command.ThreadId, false);
        }

        public override void FinalizeThread(int threadId, bool forced)
        {
            // This check runs even when no trace exists, so a wrong thread id always throws.
            if (_threadId != threadId)
            {
                throw new InvalidOperationException($"Thread mismatch, expected {_threadId} but specified {threadId}");
            }

            if (_currentTrace != null)
            {
                // Guards against a trace created for a different thread than the one this builder
                // owns.
                if (_currentTrace.ThreadId != threadId)
                {
                    throw new InvalidOperationException($"Mismatched thread on FinalizeThread call. Expected {threadId} but was {_currentTrace.ThreadId}");
                }

                Complete(_currentTrace);
                Finalized = true;
            }

            // Cleared in every path, so the next command needing a trace starts a new one.
            _currentTrace = null;
        }

        public override void FinalizeAll()
        {
            // Unlike FinalizeThread, this checks no thread ids and completes whatever trace is
            // current.
            if (_currentTrace != null)
            {
                Complete(_currentTrace);
                Finalized = true;
            }

            _currentTrace = null;
        }
    }
}
