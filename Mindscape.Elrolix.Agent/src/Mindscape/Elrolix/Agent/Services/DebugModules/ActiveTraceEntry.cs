/*
 * Shape of one active trace builder in the trace listing JSON: key, builder type name, finalized
 * flag, thread counts and thread summaries.
 */
namespace Mindscape.Elrolix.Agent.Services.DebugModules
{
    public class ActiveTraceEntry
    {
        public long Key { get; set; }
        public string Type { get; set; }
        public bool Finalized { get; set; }
        public int ActiveThreadCount { get; set; }
        public int TotalThreadCount { get; set; }

        public List<ActiveTraceThreadDetails> Threads { get; set; }
    }
}
