/*
 * Passes a single MessageProcessorContext from one producer to any number of waiters. SetContext
 * succeeds once and throws on a second call. WaitForContextAsync completes once the context is
 * set, or when that waiter's token is cancelled.
 */
namespace Mindscape.Elrolix.Agent.Services.Messaging;

    public sealed class ApiMessageContextSource
    {
        /// <summary>
        /// With asynchronous continuations, resumed waiters do not run inline on the thread that
        /// calls SetContext.
        /// </summary>
        private readonly TaskCompletionSource<MessageProcessorContext> contextSource =
            new(TaskCreationOptions.RunContinuationsAsynchronously);

        public void SetContext(MessageProcessorContext context)
        {
            ArgumentNullException.ThrowIfNull(context);

            if (!contextSource.TrySetResult(context))
            {
                throw new InvalidOperationException("The API message processor context has already been set.");
            }
        }

        public Task<MessageProcessorContext> WaitForContextAsync(CancellationToken token)
        {
            return contextSource.Task.WaitAsync(token);
        }
    }
