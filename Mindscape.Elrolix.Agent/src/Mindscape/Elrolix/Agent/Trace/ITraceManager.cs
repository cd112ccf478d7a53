/*
 * Declares a trace manager that is run through Execute and exposes active trace builders keyed by
 * long, process contexts keyed by int, and events for process start and end. It also writes a
 * debug dump to a given folder, returns a string, and reports counters for parsed, applied and
 * rejected commands and for discarded traces.
 */
using System;
using Mindscape.Elrolix.Agent.Trace.Context;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace
{
    public interface ITraceManager
    {
        Dictionary<long, ITraceBuilder> ActiveTraces { get; }
        Dictionary<int, ProcessContext> MethodCaches { get; }

        event EventHandler<int> ProcessEnded;
        event EventHandler ProcessStarted;
        string DebugDump(string dumpFolderPath);
        void Execute();
        long TracesProcessed { get; }
        long CommandsParsed { get; }
        long CommandsApplied { get; }
        long CommandsRejectedTraceBuilderLimit { get; }
        long TracesDiscardedAsProfilerSampled { get; }
        long TracesDiscardedByFilter { get; }
        long TracesDiscardedAsTerminated { get; }
        long TotalFilterTimeInMillis { get; }
    }
}
