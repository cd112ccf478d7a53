/*
 * Converts a Granularity into a period length, either as a TimeSpan or as a short text interval.
 * Both switches list the same cases, so a new granularity must be added to each. Any value not
 * listed throws ArgumentOutOfRangeException.
 */
using System;
using Elrolix.Common.Primitive.Statistics.Models;

namespace Elrolix.Common.Primitive.Statistics.Utilities;

public static class GranularityUtilities
{
    public static TimeSpan ToTimeSpan(this Granularity granularity)
    {
        switch (granularity)
        {
            // All has no length of its own and is treated as one second, the same as Second.
            case Granularity.All:
            case Granularity.Second:
                return TimeSpan.FromSeconds(1);
            case Granularity.Minute:
                return TimeSpan.FromMinutes(1);
            case Granularity.FiveMinute:
                return TimeSpan.FromMinutes(5);
            case Granularity.TenMinute:
                return TimeSpan.FromMinutes(10);
            case Granularity.FifteenMinute:
                return TimeSpan.FromMinutes(15);
            case Granularity.Hour:
                return TimeSpan.FromHours(1);
            case Granularity.Day:
                return TimeSpan.FromDays(1);
            default:
                throw new ArgumentOutOfRangeException(nameof(granularity), granularity, null);
        }
    }

    /// <summary>
    /// The text is a number followed by a unit letter s, m, h or d; for example, FifteenMinute
    /// gives 15m.
    /// </summary>
    public static string ToTimeInterval(this Granularity granularity)
    {
        switch (granularity)
        {
            // All maps to 1s here as well, matching ToTimeSpan.
            case Granularity.All:
            case Granularity.Second:
                return "1s";
            case Granularity.Minute:
                return "1m";
            case Granularity.FiveMinute:
                return "5m";
            case Granularity.TenMinute:
                return "10m";
            case Granularity.FifteenMinute:
                return "15m";
            case Granularity.Hour:
                return "1h";
            case Granularity.Day:
                return "1d";
            default:
                throw new ArgumentOutOfRangeException(nameof(granularity), granularity, null);
        }
    }
}
