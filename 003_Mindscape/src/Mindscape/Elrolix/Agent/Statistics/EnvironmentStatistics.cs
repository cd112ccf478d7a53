namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Memory of the agent process and of the system, with their watermarks.
/// </summary>
public class EnvironmentStatistics
{
    public long ProcessPrivateWorkingSet { get; set; }
    public long ProcessPrivateWorkingSet_HighWatermark { get; set; }
    public long SystemFreeMemory { get; set; }

    /// <summary>
    /// Only ever lowered (Math.Min), so it starts at the highest value.
    /// </summary>
    public long SystemFreeMemory_LowWatermark { get; set; } = long.MaxValue;
}
