using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data.Common;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.Agent.Trace.Cache;

namespace Mindscape.Elrolix.Agent.Trace;

public interface ITraceBuilder
{
    long UniqueKey { get; }
    string UniqueKeyAsText { get; }

    /// <summary>
    /// The Operating System process Id
    /// </summary>
    int ProcessId { get; }

    /// <summary>
    /// Whether the traces have been "finished" and all possible code execution points captured
    /// </summary>
    bool Finalized { get; }

    /// <summary>
    /// True if <see cref="AttachCache"/> has been called
    /// </summary>
    bool HasMethodCache { get; }

    /// <summary>
    /// All the threads being profiled
    /// </summary>
    List<TraceDetails> Threads { get; }

    /// <summary>
    /// <c>true</c> if any completed trace bundles are waiting to be taken.
    /// Cheap to call (lock-free read against the queue); servers use this to avoid waking idle
    /// sweepers and processing threads for builders that have nothing to hand off.
    /// </summary>
    bool HasCompletedBundles { get; }

    /// <summary>
    /// Gets the collection of traces currently being profiled
    /// </summary>
    ITraceDetails[] CurrentTraces { get; }

    /// <summary>
    /// Gets the first available object containing collected trace information, and begins the removal process.
    /// The remove process checks for a lock and if cannot aquire it, marks itself for auto-removal and returns null.
    /// </summary>
    /// <remarks>
    /// Traces are collected by a transport mechanism which take a snapshot of the data and allows execution to continue.
    /// </remarks>
    List<DetailsBundle> GetCompletedBundles();

    /// <summary>
    /// Attempts to swap the completed-bundle queue with an empty one in a single interlocked
    /// operation. <c>false</c> means no bundles were pending (no allocation happens in that path).
    /// </summary>
    /// <returns>The former queue contents when true; <c>null</c> when false.</returns>
    bool TryTakeCompletedBundles(out List<DetailsBundle> bundles);

    void AttachCache(IMethodInfoCache cache);

    event EventHandler<ITraceDetails> TraceStarted;

    #region Command Implementations

    void Append(BeginCallCommand command);

    void Append(EndCallCommand command);

    void Append(MethodInfoCommand command);

    void Append(MethodInfo2Command command);

    void Append(ExceptionRaisedCommand command);

    void Append(ExceptionRaisedWithDetailsCommand command);

    void Append(UnwindCallCommand command);

    void Append(HttpIncomingRequestInformationCommand command);

    void Append(HttpOutgoingRequestInformationCommand command);

    void Append(SqlInformationCommand command);

    /// <summary>
    /// Marks the transaction start.
    /// </summary>
    void BeginTransaction(BeginTransactionCommand command);

    void EndTransaction(EndTransactionCommand command);

    #endregion
        
    /// <summary>
    /// Flags the thread as being cleaned up and sets the status accordingly
    /// Zero duration threads are the source of the historic "Unfinished" status
    /// </summary>
    void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp);

    /// <summary>
    /// forced finalizes the thread even if its calls have not completed.
    /// </summary>
    void FinalizeThread(int threadId, bool forced);

    void FinalizeAll();

    bool DiscardCurrentTrace();
}
