/*
 * Carries a diagnostics session's string identifier and an integer Duration.
 */
namespace Elrolix.Agent.Core.Model
{
    public class DiagnosticsSessionResult
    {
        public string SessionId { get; set; } = default!;

        public int Duration { get; set; }
    }
}
