/*
 * Disposable text output used by commands to print messages, formatted lines and exceptions.
 */
namespace Mindscape.Elrolix.Agent.Common.Diagnostics.Log
{
    public interface IOutputLogger : IDisposable
    {
        void Write(string value);
        void WriteLine();
        void WriteLine(string value);
        void WriteLine(string format, params object[] values);
        void WriteException(Exception exception);
    }
}
