/*
 * Takes detail bundles from an input queue and asks a sampler chosen for each bundle whether to
 * keep it. Kept bundles are tagged and forwarded to the relay queue. Execute waits until there is
 * data, then drains the queue in one batch. It counts accepted and dropped bundles and totals the
 * processing time. A time-based gate limits progress logging, and helpers produce readable
 * descriptions of the sampler and of the reason for its decision.
 */
using System;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Extensions.Logging;
using Elrolix.Agent.Core.Queue;
using Elrolix.Agent.Core.Model;

namespace Mindscape.Elrolix.Agent.Sampling;

public partial class SamplingWorker : ISamplingWorker
{
    /// <summary>
    /// Five seconds, measured in Stopwatch timestamp units.
    /// </summary>
    private static readonly long ProgressLogIntervalTicks = Stopwatch.Frequency * 5;

    private readonly IProcessingQueue<DetailsBundle> _inputQueue;
    private readonly RelayQueue _outputQueue;
    private readonly IDataSamplerFactory _dataSamplerFactory;
    private readonly ITraceTagger _traceTagger;
    private readonly ILogger _logger;
    private long _acceptedForSampling;
    private long _droppedFromSampling;
    private long _totalProcessingTimeInMillis;
    /// <summary>
    /// These start at 0, so the first call to the gate for each outcome always opens.
    /// </summary>
    private long _nextAcceptedProgressLogTimestamp;
    private long _nextDroppedProgressLogTimestamp;

    public SamplingWorker(
        IProcessingQueue<DetailsBundle> inputQueue,
        RelayQueue outputQueue,
        IDataSamplerFactory dataSamplerFactory,
        ITraceTagger traceTagger,
        ILogger logger
        )
    {
        _inputQueue = inputQueue;
        _outputQueue = outputQueue;
        _dataSamplerFactory = dataSamplerFactory;
        _logger = logger;
        _traceTagger = traceTagger;
    }
    
    public long DroppedFromSampling => _droppedFromSampling;

    public long TotalProcessingTimeInMillis => _totalProcessingTimeInMillis;

    /// <summary>
    /// Runs until the token is cancelled. Cancellation ends the method normally instead of
    /// throwing, and any other exception is logged without stopping the loop.
    /// </summary>
    public async Task Execute(CancellationToken token)
    {
        var watch = new Stopwatch();

        try
        {
            while (await _inputQueue.WaitToReadAsync(token))
            {
                try
                {
                    watch.Restart();
                    await ExecuteInternal(token);
                    watch.Stop();
                    // Only the time spent draining batches counts, not the time spent waiting for
                    // data. The += is not atomic.
                    _totalProcessingTimeInMillis += watch.ElapsedMilliseconds;
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    // Rethrown so that the outer handler ends the loop. Only a cancellation caused
                    // by this token is treated this way.
                    throw;
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    internal async Task ExecuteInternal(CancellationToken token = default)
    {
        // Drains until Dequeue returns null, which means the queue is empty, or until cancellation
        // is requested.
        var nextBundle = _inputQueue.Dequeue();

        while (nextBundle != null && !token.IsCancellationRequested)
        {
            // The sampler is chosen for each bundle, so bundles in the same batch can go to
            // different samplers.
            var sampler = _dataSamplerFactory.GetDataSampler(nextBundle);

            var accepted = sampler.TakeSample(nextBundle);

            if (accepted)
            {
                _acceptedForSampling++;
            }
            else
            {
                _droppedFromSampling++;
            }

            LogSamplingDecision(nextBundle, sampler, accepted);

            if (accepted)
            {
                try
                {
                    // A tagging failure is logged, and the bundle is still forwarded untagged.
                    _traceTagger.TagTrace(nextBundle.PrimaryTrace);
                }
                catch (Exception ex)
                {
                    _logger.LogException(ex);
                }

                await _outputQueue.EnqueueAsync((BundleTypes.Traces, nextBundle), token);
            }

            nextBundle = _inputQueue.Dequeue();
        }
    }

    /// <summary>
    /// Lets at most one caller through per interval, even when several threads call it. The
    /// Exchange returns the old deadline, and only the caller that sees a deadline not later than
    /// now gets true. For example, with the stored deadline at 0, now at 100 and an interval of 50,
    /// the call stores 150 and returns true; a call at 120 then returns false.
    /// </summary>
    private static bool TryOpenProgressLogGate(ref long nextLogTimestamp)
    {
        var now = Stopwatch.GetTimestamp();
        if (now < Volatile.Read(ref nextLogTimestamp))
        {
            return false;
        }

        return Interlocked.Exchange(ref nextLogTimestamp, now + ProgressLogIntervalTicks) <= now;
    }

    internal static string DescribeSampler(IDataSampler dataSampler)
    {
        // For example, this gives "SimpleRateSampler(1 of 10)" or "PerTraceThumbprintRateSampler(5
        // per 00:01:00)". Any other sampler is named by its type.
        return dataSampler switch
        {
            PerTraceThumbprintRateSampler sampler => $"{nameof(PerTraceThumbprintRateSampler)}({sampler.MaxPerInterval} per {sampler.Interval})",
            SimpleRateSampler sampler => $"{nameof(SimpleRateSampler)}({sampler.Take} of {sampler.Limit})",
            _ => dataSampler.GetType().Name
        };
    }

    internal static string DescribeDecisionReason(IDataSampler dataSampler, bool accepted)
    {
        if (accepted)
        {
            return dataSampler switch
            {
                PerTraceThumbprintRateSampler => "sampling allowance available for this URL/trace thumbprint",
                SimpleRateSampler => "trace selected by the configured sampling ratio",
                _ => "sampler accepted the trace"
            };
        }

        // For a rejection, the text includes the sampler's limits, so the log shows which
        // allowance was used up.
        return dataSampler switch
        {
            PerTraceThumbprintRateSampler sampler => $"sampling allowance exhausted for this URL/trace thumbprint (limit: {sampler.MaxPerInterval} per {sampler.Interval})",
            SimpleRateSampler sampler => $"trace not selected by the configured sampling ratio ({sampler.Take} of {sampler.Limit})",
            _ => "sampler rejected the trace"
        };
    }
}
