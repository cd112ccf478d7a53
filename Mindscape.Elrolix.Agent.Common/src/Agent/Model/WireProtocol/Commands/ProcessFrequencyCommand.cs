namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// PROCESS_FREQUENCY: profiler ticks per second of the process.
/// </summary>
public class ProcessFrequencyCommand : CommandBase
{
    public ProcessFrequencyCommand(int processId, int threadId, long timestamp, ulong frequency)
        : base(CommandType.PROCESS_FREQUENCY, processId, threadId, timestamp)
    {
        Frequency = frequency;
    }

    public ulong Frequency { get; }

    protected override string Details => $"frequency {Frequency}";
}
