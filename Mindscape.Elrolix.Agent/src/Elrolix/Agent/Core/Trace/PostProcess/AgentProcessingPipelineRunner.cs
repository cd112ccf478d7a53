using System.Threading.Channels;

using Elrolix.Agent.Core.Queue;

using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Sampling;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.Blacklist;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

namespace Elrolix.Agent.Core.Trace.PostProcess;

/// <summary>
/// Runs agent processing stages until the configured stopping token is cancelled.
/// </summary>
internal sealed class AgentProcessingPipelineRunner
{
    /// <summary>
    /// Starts each processing stage and waits for any stage to fail or the agent to stop.
    /// </summary>
    /// <param name="stages">The stages to start.</param>
    /// <param name="stoppingToken">The agent lifetime token.</param>
    public async Task RunAsync(IReadOnlyList<AgentProcessingStage> stages, CancellationToken stoppingToken)
    {
        ArgumentNullException.ThrowIfNull(stages);
        if (stages.Count == 0)
        {
            throw new InvalidOperationException("The agent processing pipeline has no stages to run.");
        }

        // A linked source lets the runner cancel its stages without cancelling the caller's token,
        // while a stop from the caller still reaches every stage.
        using var pipelineCancellation = CancellationTokenSource.CreateLinkedTokenSource(stoppingToken);
        // ToArray starts every stage exactly once at this point. If the query were enumerated
        // lazily, each later Select would restart the stages.
        var runningStages = stages.Select(stage => new RunningStage(stage, StartStage(stage, pipelineCancellation.Token))).ToArray();
        // Stages are meant to run until cancelled. The first one to finish, however it ends,
        // triggers the shutdown of all the others.
        var completedTask = await Task.WhenAny(runningStages.Select(stage => stage.Task));
        await pipelineCancellation.CancelAsync();

        try
        {
            // Exceptions from cancelled or faulted stages are ignored at this point, because
            // WhenAll would surface only one of them.
            await Task.WhenAll(runningStages.Select(stage => stage.Task));
        }
        catch
        {
            // Examine individual task results below so the first meaningful failure is reported.
        }

        // A stop that the caller requested counts as cancellation, even if a stage faulted while
        // it was shutting down.
        stoppingToken.ThrowIfCancellationRequested();

        // The first stage in list order that faulted is reported, which is not necessarily the
        // earliest failure in time.
        var faultedStage = runningStages.FirstOrDefault(stage => stage.Task.IsFaulted);
        if (faultedStage is not null)
        {
            await faultedStage.Task;
        }

        // A stage that ended as cancelled without any request from the caller rethrows its own
        // cancellation.
        if (completedTask.IsCanceled)
        {
            await completedTask;
        }

        // The stage that completed first neither faulted nor was cancelled, so a normal return is
        // treated as an error.
        var firstCompletedStage = runningStages.Single(stage => stage.Task == completedTask);
        throw new InvalidOperationException($"Agent processing stage '{firstCompletedStage.Stage.Name}' stopped unexpectedly.");
    }

    /// <summary>
    /// Starts a stage and converts synchronous startup failures into faulted tasks.
    /// </summary>
    private static Task StartStage(AgentProcessingStage stage, CancellationToken cancellationToken)
    {
        // Without this, a stage whose Execute throws synchronously would escape the Select above
        // and leave the stages already started running with no one cancelling them.
        try
        {
            return stage.Execute(cancellationToken);
        }
        catch (Exception exception)
        {
            return Task.FromException(exception);
        }
    }

    /// <summary>
    /// Pairs a configured stage with its started execution task.
    /// </summary>
    /// <param name="Stage">The configured processing stage.</param>
    /// <param name="Task">The stage execution task.</param>
    private sealed record RunningStage(AgentProcessingStage Stage, Task Task);
}

/// <summary>
/// Describes a named unit of agent processing work.
/// </summary>
/// <param name="Name">A stable name used in diagnostics.</param>
/// <param name="Execute">Starts the stage and returns its long-running task.</param>
internal sealed record AgentProcessingStage(string Name, Func<CancellationToken, Task> Execute);
