/*
 * Mutable record of one diagnostics session: its id, a status drawn from the nested enum, optional
 * start and end times, the wire command file name and whether human-readable output is written.
 */
namespace Elrolix.Agent.Core.Model;

public sealed class DiagnosticsSessionState
{
    public string WireCommandFileName { get; set; } = string.Empty;
    public State Status { get; set; }
    public bool WriteHumanReadable { get; set; }
    public DateTimeOffset? StartTime { get; set; }
    public DateTimeOffset? EndTime { get; set; }
    public string SessionId { get; set; } = string.Empty;

    public enum State
    {
        NotRunning,
        Running,
        Uploading,
        Finished
    }
}
