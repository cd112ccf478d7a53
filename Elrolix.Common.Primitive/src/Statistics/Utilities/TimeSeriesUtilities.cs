/*
 * Fills gaps in a period-based series. Both ends of the range are rounded down to period starts in
 * a local hour offset, and one slot is generated for each period from start to end inclusive. Each
 * slot takes the matching input item or, when none exists, a newly constructed T. Input items that
 * match no slot are appended, and the list is then sorted by Period.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Elrolix.Common.Primitive.Statistics.Interfaces;
using Elrolix.Common.Primitive.Statistics.Models;

namespace Elrolix.Common.Primitive.Statistics.Utilities;

public static class TimeSeriesUtilities
{
    /// <summary>
    /// Matched items are removed from unpaddedResults, so the caller's list is changed. If T has no
    /// public constructor for the given argument types, empty periods hold the default value of T.
    /// </summary>
    public static List<T> PadWithEmptyPeriods<T>(List<T> unpaddedResults, DateTime dateFrom, DateTime dateTo, Granularity granularity, double timeZoneOffset, object[] parameters = null) where T : IPeriodic
    {
        dateTo = RoundToNearestPeriod(dateTo, granularity, timeZoneOffset);
        dateFrom = RoundToNearestPeriod(dateFrom, granularity, timeZoneOffset);

        // The runtime type of each argument selects the constructor, so every element of
        // parameters must be non-null.
        var parameterTypes = parameters == null ? Type.EmptyTypes : parameters.Select(p => p.GetType()).ToArray();

        var defaultConstructor = typeof(T).GetConstructor(parameterTypes);

        var padded = GeneratePadding(dateFrom, dateTo, granularity, null, (d) =>
        {
            // Matching uses exact DateTime equality, so input periods must already sit on the same
            // rounded boundaries. An item at 10:07 never matches the 10:00 slot and is appended at
            // the end instead.
            var item = unpaddedResults.FirstOrDefault(p => p.Period.Equals(d));
            if (item == null && defaultConstructor != null)
            {
                // no data for this period, pad it with a newly constructed instance
                var result = (T) defaultConstructor.Invoke(parameters);
                result.Period = d;

                return result;
            }
            // After matched items are removed, only unmatched ones remain for the merge below. If
            // two items share a period, the first fills the slot and the second is appended, so
            // that period appears twice.
            unpaddedResults.Remove(item);
            return item;
        });

        if (unpaddedResults.Count > 0)
        {
            padded.AddRange(unpaddedResults); //shove any left-over results onto it
            padded = padded
                .OrderBy(p => p.Period) // and resort to make sure we didn't get my accident.
                .ToList();
        }
        return padded;
    }

    /// <summary>
    /// Truncates rather than rounds to nearest, and the boundaries are measured in the offset's
    /// local time. For example, 10:37 UTC with offset 5.5 at FifteenMinute is 16:07 locally, which
    /// truncates to 16:00 and returns 10:30 UTC. Likewise, 02:00 UTC with offset -5 at Day is 21:00
    /// the previous local day, which gives 05:00 UTC of that previous day.
    /// </summary>
    public static DateTime RoundToNearestPeriod(DateTime value, Granularity granularity, double timeZoneOffset)
    {
        value = value.AddHours(timeZoneOffset); // effectively we're converting UTC into the expected time zone

        switch (granularity)
        {
            case Granularity.Day:
                // Each case builds a value of kind Utc, whatever the kind of the input.
                value = new DateTime(value.Year, value.Month, value.Day, 0, 0, 0, DateTimeKind.Utc);
                break;
            case Granularity.Hour:
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, 0, 0, DateTimeKind.Utc);
                break;
            case Granularity.TenMinute:
                // Integer division truncates, so minute 37 becomes 30.
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute / 10 * 10, 0, DateTimeKind.Utc);
                break;
            case Granularity.FifteenMinute:
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute - (value.Minute % 15), 0, DateTimeKind.Utc);
                break;
            case Granularity.Minute:
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, 0, DateTimeKind.Utc);
                break;
            case Granularity.FiveMinute:
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute - (value.Minute % 5), 0, DateTimeKind.Utc);
                break;
            case Granularity.All:
            case Granularity.Second:
                value = new DateTime(value.Year, value.Month, value.Day, value.Hour, value.Minute, value.Second, DateTimeKind.Utc);
                break;
            default:
                throw new ArgumentException("Unknown Granularity: " + granularity);
        }

        return value.AddHours(-timeZoneOffset); // put it back into UTC
    }

    /// <summary>
    /// The loop is inclusive at both ends: Hour from 10:00 to 11:00 yields two slots, and a
    /// dateFrom later than dateTo yields none. PadWithEmptyPeriods passes a null zone, so steps
    /// made from there are always a fixed number of seconds.
    /// </summary>
    static List<T> GeneratePadding<T>(DateTime dateFrom, DateTime dateTo, Granularity granularity, TimeZoneInfo timeZoneInfo, Func<DateTime, T> generator)
    {
        var periodLength = ConvertGranularityToSeconds(granularity);

        List<T> results = new List<T>();

        DateTime now = dateFrom;
        while (now <= dateTo)
        {
            results.Add(generator(now));

            // Stepping a day in local time keeps slots on local midnight. Across a daylight-saving
            // change, the UTC step then becomes 23 or 25 hours.
            if (timeZoneInfo != null && granularity == Granularity.Day)
            {
                now = TimeZoneInfo.ConvertTimeFromUtc(now, timeZoneInfo);
                now = now.AddSeconds(periodLength);
                now = TimeZoneInfo.ConvertTimeToUtc(now, timeZoneInfo);
            }
            else
            {
                now = now.AddSeconds(periodLength);
            }
        }
        return results;
    }

    /// <summary>
    /// Uses the same lengths as GranularityUtilities.ToTimeSpan, with All treated as one second.
    /// </summary>
    static int ConvertGranularityToSeconds(Granularity granularity)
    {
        switch (granularity)
        {
            case Granularity.Day:
                return 86400;

            case Granularity.Hour:
                return 3600;

            case Granularity.TenMinute:
                return 600;

            case Granularity.FifteenMinute:
                return 900;

            case Granularity.FiveMinute:
                return 300;

            case Granularity.Minute:
                return 60;

            case Granularity.All:
            case Granularity.Second:
                return 1;

            default:
                throw new ArgumentException("Unknown Granularity: " + granularity);
        }
    }
}
