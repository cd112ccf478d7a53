/*
 * One-time handoff of the pipeline context, in the same pattern as the debug context source.
 * SetContext completes the shared task once, and all waiters receive that instance.
 */
namespace Elrolix.Agent.Core.Services;

public sealed class AgentPipelineContextSource
{
    private readonly TaskCompletionSource<AgentPipelineContext> contextSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void SetContext(AgentPipelineContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        if (!contextSource.TrySetResult(context))
        {
            throw new InvalidOperationException("The agent pipeline context has already been set.");
        }
    }

    /// <summary>
    /// A cancelled token ends only this caller's wait. The shared task stays pending for other
    /// callers and for a later SetContext.
    /// </summary>
    public Task<AgentPipelineContext> WaitForContextAsync(CancellationToken token)
    {
        return contextSource.Task.WaitAsync(token);
    }
}
