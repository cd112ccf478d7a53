namespace Mindscape.Elrolix.Agent.Statistics;

/// <summary>
/// Memory of the agent process and of the system, read when asked, with their watermarks.
/// </summary>
public class EnvironmentStatistics
{
    /// <summary>
    /// The physical memory mapped to the agent process.
    /// </summary>
    public long ProcessPrivateWorkingSet => Environment.WorkingSet;
    public long ProcessPrivateWorkingSet_HighWatermark { get; set; }

    /// <summary>
    /// The physical memory available: MemAvailable where /proc/meminfo gives it, elsewhere what the
    /// last garbage collection saw.
    /// </summary>
    public long SystemFreeMemory
    {
        get
        {
            var available = File.Exists("/proc/meminfo")
                ? File.ReadLines("/proc/meminfo").FirstOrDefault(line => line.StartsWith("MemAvailable:"))
                : null;
            if (available != null)
            {
                return long.Parse(available.Split(' ', StringSplitOptions.RemoveEmptyEntries)[1]) * 1024;
            }

            var memory = GC.GetGCMemoryInfo();
            return memory.TotalAvailableMemoryBytes - memory.MemoryLoadBytes;
        }
    }

    /// <summary>
    /// Only ever lowered (Math.Min), so it starts at the highest value.
    /// </summary>
    public long SystemFreeMemory_LowWatermark { get; set; } = long.MaxValue;
}
