using System.Diagnostics;

namespace Mindscape.Elrolix.APM.Utilities;

/// <summary>
/// Conversions between profiler ticks and microseconds. The one-argument forms use the tick
/// frequency of this machine.
/// </summary>
public static class TimeUtils
{
    private const long MicrosPerSecond = 1_000_000L;

    /// <summary>
    /// Ticks per second of this machine's high-resolution clock, the clock the profiler uses.
    /// </summary>
    public static long GetFrequency() => Stopwatch.Frequency;

    public static long ConvertToMicroseconds(long ticks) => ConvertToMicroseconds(ticks, GetFrequency());

    public static long ConvertToMicroseconds(long ticks, long frequency) => Scale(ticks, MicrosPerSecond, frequency);

    public static long ConvertToTicks(long micros) => ConvertToTicks(micros, GetFrequency());

    public static long ConvertToTicks(long micros, long frequency) => Scale(micros, frequency, MicrosPerSecond);

    // value * multiplier / divisor without overflowing the intermediate product.
    private static long Scale(long value, long multiplier, long divisor)
        => (long)((Int128)value * multiplier / divisor);
}
