/*
 * Per-process summary that the process listing serializes; builder keys and thread counts
 * accumulate across builders, while KnownMethods and CommandCounts stay null unless filled.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Services.DebugModules;

public class ActiveTraceProcessDetails
{
    public ActiveTraceProcessDetails()
    {
        // Starts empty so each builder's key can be appended without a null check.
        ActiveBuilders = [];
    }

    public int ProcessId { get; set; }
    public int ActiveThreadCount { get; set; }
    public int TotalThreadCount { get; set; }
    public List<long> ActiveBuilders { get; set; }
    public List<ProfiledMethodInfo>? KnownMethods { get; set; }
    public Dictionary<string, int>? CommandCounts { get; set; }
}
