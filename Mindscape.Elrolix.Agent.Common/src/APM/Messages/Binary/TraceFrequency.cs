namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// Profiler ticks per second of a trace. The profiler reports it as an unsigned value, while the
/// time conversions work in signed ticks, so it converts implicitly from both and to long.
/// </summary>
public readonly struct TraceFrequency
{
    private readonly long _ticksPerSecond;

    public TraceFrequency(long ticksPerSecond)
    {
        _ticksPerSecond = ticksPerSecond;
    }

    public static implicit operator TraceFrequency(long ticksPerSecond) => new(ticksPerSecond);

    public static implicit operator TraceFrequency(ulong ticksPerSecond) => new((long)ticksPerSecond);

    public static implicit operator long(TraceFrequency frequency) => frequency._ticksPerSecond;

    public override string ToString() => _ticksPerSecond.ToString();
}
