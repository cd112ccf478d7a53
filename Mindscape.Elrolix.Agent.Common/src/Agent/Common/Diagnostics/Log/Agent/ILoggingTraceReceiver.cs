namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent
{
    /// <summary>
    /// An <see cref="ILoggingTraceReceiver"/> is an object that
    /// is responsible to receive messages from the agent and publish
    /// the messages from within the logging context.
    /// </summary>
    public interface ILoggingTraceReceiver : IDisposable
    {
        /// <summary>
        /// Runs until the token is cancelled.
        /// </summary>
        void Execute(CancellationToken token);
    }
}
