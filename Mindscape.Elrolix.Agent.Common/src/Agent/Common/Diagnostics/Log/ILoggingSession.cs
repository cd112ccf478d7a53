/*
 * A diagnostic logging session with an id, started and ended explicitly, and disposable.
 */
namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
    public interface ILoggingSession : IDisposable
    {
        string SessionId { get; }
        void Start();
        void End();
    }
}
