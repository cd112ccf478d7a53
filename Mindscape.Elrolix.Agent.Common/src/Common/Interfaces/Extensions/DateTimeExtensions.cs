/*
 * Date and time helpers for conversion, rounding and month arithmetic. They cover Unix-epoch
 * conversion, truncation to a precision, bucketing into fixed-length periods, rounding to the
 * nearest second, and counting or stepping whole months. GetPeriod relies on
 * ToMillisecondsSinceEpoch, RoundToNearestSecond relies on TrimDate, and CalculateExpectedMonthEnd
 * relies on CalculateDateDifferenceInMonths.
 */
using System;
using Mindscape.Elrolix.Common.Interfaces.Models;
using Mindscape.Elrolix4Net.Attributes;

namespace Mindscape.Elrolix.Common.Interfaces.Extensions
{
    [DoNotProfile]
    public static class DateTimeExtensions
    {
        private static readonly DateTime UnixEpoch = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        public static long ToUnixTimeStamp(this DateTime dateTime)
        {
            // DateTime subtraction ignores Kind, so a local value is measured as if it were UTC.
            // The cast truncates toward zero, which matters for dates before 1970.
            return (long) (dateTime - UnixEpoch).TotalSeconds;
        }

        public static long ToMillisecondsSinceEpoch(this DateTime dateTime)
        {
            return (long) (dateTime - new DateTime(1970, 1, 1)).TotalMilliseconds;
        }

        public static DateTime Min(DateTime date1, DateTime date2)
        {
            return date1 < date2 ? date1 : date2;
        }

        public static DateTime Max(DateTime date1, DateTime date2)
        {
            return date1 > date2 ? date1 : date2;
        }

        public static DateTime EnsureValidAsUtc(this DateTime dateTime)
        {
            // DateTime.MinValue, the default value, is replaced by the current UTC time.
            // ToUniversalTime treats an Unspecified value as local.
            return dateTime > DateTime.MinValue ? dateTime.ToUniversalTime() : DateTime.UtcNow;
        }

        public static DateTime SpecifyAsUtc(this DateTime dateTime)
        {
            // Relabels the value as UTC without converting it and drops ticks below one
            // millisecond.
            return new DateTime(dateTime.Year, dateTime.Month, dateTime.Day, dateTime.Hour, dateTime.Minute, dateTime.Second, dateTime.Millisecond, DateTimeKind.Utc);
        }

        /// <summary>
        /// Keeps Kind and zeroes every field below the chosen precision. An unlisted precision
        /// returns the date unchanged, including ticks below one second.
        /// </summary>
        public static DateTime TrimDate(this DateTime date, DateTimePrecision precision)
        {
            switch (precision)
            {
                case DateTimePrecision.Month:
                    return new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind);
                case DateTimePrecision.Day:
                    return new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, date.Kind);
                case DateTimePrecision.Hour:
                    return new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0, date.Kind);
                case DateTimePrecision.Minute:
                    return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, date.Kind);
                case DateTimePrecision.Second:
                    return new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Kind);
                default:
                    return date;
            }
        }

        /// <summary>
        /// Example: secondsInPeriod 60 and 00:01:30.5 past the epoch give 90500 ms, then
        /// 90500/60000*60000 = 60000, so the result is 00:01:00. secondsInPeriod must not be zero,
        /// because that makes the integer division throw.
        /// </summary>
        public static DateTime GetPeriod(this DateTime date, int secondsInPeriod)
        {
            var periodLengthInMilliseconds = secondsInPeriod*1000;
            var baseDate = new DateTime(1970, 1, 1, 0, 0, 0, date.Kind);
            var currentPeriodMilliseconds = date.ToMillisecondsSinceEpoch()/periodLengthInMilliseconds*periodLengthInMilliseconds;
            return baseDate.Add(TimeSpan.FromMilliseconds(currentPeriodMilliseconds));
        }

        public static DateTime RoundToNearestSecond(this DateTime dateTime)
        {
            // Example: 12:00:00.700 gets 300 ms added and becomes 12:00:01.000, while 12:00:00.499
            // drops to 12:00:00. The trim then removes any leftover sub-millisecond ticks.
            var roundedTime = dateTime.Millisecond < 500 ? dateTime.AddMilliseconds(-dateTime.Millisecond) : dateTime.AddMilliseconds(1000 - dateTime.Millisecond);

            return roundedTime.TrimDate(DateTimePrecision.Second);
        }

        public static int CalculateDateDifferenceInMonths(this DateTime olderDate, DateTime futureDate)
        {
            // Counts calendar month boundaries and ignores days, so Jan 31 to Feb 1 counts as 1.
            // The result is negative when futureDate is earlier.
            return (futureDate.Month - olderDate.Month) + ((futureDate.Year - olderDate.Year) * 12);
        }

        /// <summary>
        /// Steps back from futureDate by whole months to the earliest such date still after
        /// dateToAdvance. Example: Jan 15 and Apr 10 give 3 months; Jan 10 is not after Jan 15, so
        /// 2 months back gives Feb 10. When dateToAdvance is later, futureDate is returned; when
        /// both are equal, futureDate plus one month is returned.
        /// </summary>
        public static DateTime CalculateExpectedMonthEnd(this DateTime dateToAdvance, DateTime futureDate)
        {
            var monthDifference = CalculateDateDifferenceInMonths(dateToAdvance, futureDate);

            if (futureDate.AddMonths(-monthDifference) <= dateToAdvance)
            {
                monthDifference--;
            }

            var expectedDate = futureDate.AddMonths(-monthDifference);

            return ((expectedDate > futureDate) && dateToAdvance != futureDate) ? futureDate : expectedDate;
        }
    }
}
