/*
 * Tracks the batch counter a process expects next and the batched commands waiting to be released.
 * GetPendingCommands returns the unbroken run of pending batches that starts at BatchCounter,
 * wrapping past the maximum back to 1. It changes neither the pending list nor the counter.
 * CompensateForMissingBatches moves the counter when a gap blocks that run, so that a later call
 * can release batches again.
 */
using System.Collections.Generic;
using System.Linq;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.APM.Utilities;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Trace.Cache;

namespace Mindscape.Elrolix.Agent.Trace.Context;

public class ProcessContext
{
    /// <summary>
    /// Counters wrap to 1 once they reach this value, so counters run from 1 up to one below it and
    /// zero is skipped after a wrap.
    /// </summary>
    private const uint MAXIMUM_BATCH_COUNTER = 0xFFFFFFFA;
    private readonly ILogger _logger;
    public const int MAX_PENDING_BATCHES = 10;

    public ProcessContext(ILogger logger, uint batchCounter)
    {  
        _logger = logger;

        MethodCache = new MethodInfoCache();
        PendingBatches = new List<BatchedCommand>();
        BatchCounter = batchCounter;
        Frequency = (ulong)TimeUtils.GetFrequency();
    }

    public IMethodInfoCache MethodCache { get; private set; }

    public List<BatchedCommand> PendingBatches { get; private set; }

    public uint BatchCounter { get; private set; }

    public ulong Frequency { get; set; }

    public void IncrementBatchCounter()
    {
        BatchCounter++;

        // Wrapping here keeps every counter produced by increments within that range.
        if (BatchCounter >= MAXIMUM_BATCH_COUNTER)
        {
            BatchCounter = 1;
        }
    }

    public List<BatchedCommand> GetPendingCommands()
    {
        var batches = new List<BatchedCommand>();

        if (PendingBatches.Count == 0)
        {
            return batches;
        }

        var counter = BatchCounter;

        // Orders batches at or above BatchCounter first, then the wrapped-around ones below it.
        // With BatchCounter 5 and pending counters 1, 5 and 6, the sequence is 5, 6, 1. Union also
        // drops repeated entries.
        foreach (var batch in PendingBatches.Where(b => b.Counter >= BatchCounter).OrderBy(b => b.Counter)
            .Union(PendingBatches.Where(b => b.Counter < BatchCounter).OrderBy(b => b.Counter)))
        { 
            // The first batch that does not continue the run ends the result. In the example
            // above, 1 is not 7, so only 5 and 6 are returned.
            if (batch.Counter != counter)
            {
                break;
            }

            batches.Add(batch);

            counter += 1;

            // Mirrors the wrap in IncrementBatchCounter, so a run can continue from the highest
            // counter to 1.
            if (counter >= MAXIMUM_BATCH_COUNTER)
            {
                counter = 1;
            }
        }

        return batches;
    }

    internal void CompensateForMissingBatches()
    {
        if (PendingBatches.Count == 0)
        {
            return;
        }

        uint? lowestHigherCounter = null;

        // Finds the nearest pending counter at or above the current one. This is the point the
        // counter jumps to across a gap.
        var higherBatch  = PendingBatches.Where(r => r.Counter >= BatchCounter).OrderBy(b => b.Counter).FirstOrDefault();

        if (higherBatch != null)
        {
            lowestHigherCounter = higherBatch.Counter;
        }

        // Every pending batch is below BatchCounter, so the counter moves back to the smallest one
        // instead of forward.
        if (!lowestHigherCounter.HasValue)
        {
            var lowestOverallBatch = PendingBatches.OrderBy(r => r.Counter).First();

            lowestHigherCounter = lowestOverallBatch.Counter;

            _logger.Log(nameof(CompensateForMissingBatches), Common.Logging.LogLevel.Warning, $"The lowest pending batch counter ({lowestHigherCounter}) is less than the current process counter ({BatchCounter}). Resetting the process counter to match the lowest pending batch.");

            BatchCounter = lowestHigherCounter.Value;

            return;
        }

        // Steps through IncrementBatchCounter rather than assigning, so the wrap rule still
        // applies. With counter 3 and lowest higher pending counter 7, it makes four increments
        // and ends at 7.
        var iterations = lowestHigherCounter - BatchCounter;

        for (var i = 0; i < iterations; i++)
        {
            IncrementBatchCounter();
        }
    }
}
