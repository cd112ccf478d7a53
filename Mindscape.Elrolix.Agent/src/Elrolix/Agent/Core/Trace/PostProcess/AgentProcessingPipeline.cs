/*
 * Builds the agent's trace-processing workers into named stages and hands them to a runner. It
 * also exposes the workers and the current lengths of the queues between them for monitoring. The
 * constructor only stores what it is given, and nothing runs until RunAsync is called. RunAsync
 * adds stages in a fixed order: live blacklisting, sampling, each post-processing worker, each
 * thread-detection worker, thread correlation, V2 correlation, and finally the trace manager. It
 * then returns the runner's task for the whole set.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Elrolix.Agent.Core.Queue;

namespace Elrolix.Agent.Core.Trace.PostProcess;

public sealed class AgentProcessingPipeline
{
    private readonly ILogger<AgentProcessingPipeline> logger;
    /// <summary>
    /// The queues are kept only so their Count can be reported; nothing in this class adds items to
    /// them or takes items from them.
    /// </summary>
    private readonly InboundTraceQueue inboundTraceQueue;
    private readonly PostProcessingQueue threadDetectionQueue;
    private readonly PostProcessingQueue asyncCorrelationQueue;
    private readonly CorrelationQueue threadCorrelationQueue;
    private readonly PostProcessingQueue postProcessingQueue;
    private readonly PostProcessingQueue samplingQueue;
    private readonly RelayQueue relayQueue;

    /// <summary>
    /// Internal, so the pipeline can only be built from inside this assembly; each argument is
    /// stored as given, with no null checks.
    /// </summary>
    internal AgentProcessingPipeline(
        TraceManager traceManager,
        PostProcessingStrategyManager traceRouting,
        SamplingWorker samplingWorker,
        LiveBlacklistWorker liveBlacklistWorker,
        IThreadCorrelationWorker threadCorrelationWorker,
        V2ThreadCorrelationWorker asyncCorrelationWorker,
        IAsyncCorrelationManager asyncCorrelationManager,
        IReadOnlyList<IBundleProcessingWorker> postProcessingWorkers,
        IReadOnlyList<IBundleProcessingWorker> threadDetectionWorkers,
        InboundTraceQueue inboundTraceQueue,
        PostProcessingQueue threadDetectionQueue,
        PostProcessingQueue asyncCorrelationQueue,
        CorrelationQueue threadCorrelationQueue,
        PostProcessingQueue postProcessingQueue,
        PostProcessingQueue samplingQueue,
        RelayQueue relayQueue,
        ILogger<AgentProcessingPipeline> logger)
    {
        TraceManager = traceManager;
        TraceRouting = traceRouting;
        SamplingWorker = samplingWorker;
        LiveBlacklistWorker = liveBlacklistWorker;
        ThreadCorrelationWorker = threadCorrelationWorker;
        AsyncCorrelationWorker = asyncCorrelationWorker;
        AsyncCorrelationManager = asyncCorrelationManager;
        PostProcessingWorkers = postProcessingWorkers;
        ThreadDetectionWorkers = threadDetectionWorkers;
        this.inboundTraceQueue = inboundTraceQueue;
        this.threadDetectionQueue = threadDetectionQueue;
        this.asyncCorrelationQueue = asyncCorrelationQueue;
        this.threadCorrelationQueue = threadCorrelationQueue;
        this.postProcessingQueue = postProcessingQueue;
        this.samplingQueue = samplingQueue;
        this.relayQueue = relayQueue;
        this.logger = logger;
    }

    /// <summary>
    /// These properties expose the same worker instances that RunAsync wraps into stages, so
    /// callers can inspect the workers that are actually running.
    /// </summary>
    public TraceManager TraceManager { get; }

    public PostProcessingStrategyManager TraceRouting { get; }

    public SamplingWorker SamplingWorker { get; }

    public LiveBlacklistWorker LiveBlacklistWorker { get; }

    public IThreadCorrelationWorker ThreadCorrelationWorker { get; }

    public V2ThreadCorrelationWorker AsyncCorrelationWorker { get; }

    public IAsyncCorrelationManager AsyncCorrelationManager { get; }

    public IReadOnlyList<IBundleProcessingWorker> PostProcessingWorkers { get; }

    public IReadOnlyList<IBundleProcessingWorker> ThreadDetectionWorkers { get; }

    /// <summary>
    /// Each length property reads the queue's Count on every access and caches nothing.
    /// </summary>
    public int InboundTraceQueueLength => this.inboundTraceQueue.Count;

    /// <summary>
    /// Only the inbound queue reports a high watermark; the other queues expose just their current
    /// length.
    /// </summary>
    public int InboundTraceQueueHighWatermark => this.inboundTraceQueue.HighWatermark;

    public int ThreadDetectionQueueLength => this.threadDetectionQueue.Count;

    public int AsyncCorrelationQueueLength => this.asyncCorrelationQueue.Count;

    public int ThreadCorrelationQueueLength => this.threadCorrelationQueue.Count;

    public int PostProcessingQueueLength => this.postProcessingQueue.Count;

    public int SamplingQueueLength => this.samplingQueue.Count;

    public int RelayQueueLength => this.relayQueue.Count;

    /// <summary>
    /// The list is rebuilt on every call, so calling this twice creates a second set of stages over
    /// the same worker instances.
    /// </summary>
    public Task RunAsync(CancellationToken cancellationToken)
    {
        // Capacity is one stage per post-processing and thread-detection worker plus five fixed
        // stages: live blacklisting, sampling, thread correlation, V2 correlation and the trace
        // manager.
        List<AgentProcessingStage> stages = new(this.PostProcessingWorkers.Count + this.ThreadDetectionWorkers.Count + 5);

        this.logger.LogInformation("Starting Live Blacklisting Worker thread");
        // Execute is passed as a method group, so the worker is not invoked here; only the runner
        // calls it later.
        stages.Add(new AgentProcessingStage("Live Blacklisting Worker", this.LiveBlacklistWorker.Execute));

        this.logger.LogInformation("Starting Sampling Worker thread");
        stages.Add(new AgentProcessingStage("Sampling Worker", this.SamplingWorker.Execute));

        this.logger.LogInformation("Starting {WorkerCount} Post Processing Worker(s)", this.PostProcessingWorkers.Count);
        // Stage names count from 1, so three post-processing workers become "Post Processing
        // Worker 1" to "Post Processing Worker 3"; with zero workers the count 0 is logged and no
        // stage is added.
        for (int index = 0; index < this.PostProcessingWorkers.Count; index++)
        {
            IBundleProcessingWorker worker = this.PostProcessingWorkers[index];
            stages.Add(new AgentProcessingStage($"Post Processing Worker {index + 1}", worker.Execute));
        }

        this.logger.LogInformation("Starting {WorkerCount} Thread Detection Worker(s)", this.ThreadDetectionWorkers.Count);
        for (int index = 0; index < this.ThreadDetectionWorkers.Count; index++)
        {
            IBundleProcessingWorker worker = this.ThreadDetectionWorkers[index];
            stages.Add(new AgentProcessingStage($"Thread Detection Worker {index + 1}", worker.Execute));
        }

        this.logger.LogInformation("Starting Thread Correlation Worker thread");
        stages.Add(new AgentProcessingStage("Thread Correlation Worker", this.ThreadCorrelationWorker.Execute));

        this.logger.LogInformation("Starting V2 Thread Correlation Worker thread");
        stages.Add(new AgentProcessingStage("V2 Thread Correlation Worker", this.AsyncCorrelationWorker.Execute));

        this.logger.LogInformation("Starting Trace Manager thread");
        // The trace manager is always the last stage in the list.
        stages.Add(new AgentProcessingStage("Trace Manager", this.TraceManager.Execute));

        // A new runner is created per call, and its task is returned without awaiting, so the
        // caller observes completion or failure through it.
        AgentProcessingPipelineRunner runner = new AgentProcessingPipelineRunner();
        return runner.RunAsync(stages, cancellationToken);
    }
}
