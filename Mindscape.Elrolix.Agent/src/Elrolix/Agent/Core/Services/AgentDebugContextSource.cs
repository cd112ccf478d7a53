/*
 * Holds a one-time handoff of the debug context. One caller sets it once, and every caller of
 * WaitForContextAsync gets that same instance, whether it waited before or after the set.
 */
namespace Elrolix.Agent.Core.Services;

public sealed class AgentDebugContextSource
{
    /// <summary>
    /// Continuations run asynchronously, so SetContext returns without running the waiters' code on
    /// its own thread.
    /// </summary>
    private readonly TaskCompletionSource<AgentDebugContext> contextSource =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    public void SetContext(AgentDebugContext context)
    {
        ArgumentNullException.ThrowIfNull(context);

        // TrySetResult returns false once a result exists, so a second call throws instead of
        // replacing the context.
        if (!contextSource.TrySetResult(context))
        {
            throw new InvalidOperationException("The agent debug context has already been set.");
        }
    }

    public Task<AgentDebugContext> WaitForContextAsync(CancellationToken token)
    {
        return contextSource.Task.WaitAsync(token);
    }
}
