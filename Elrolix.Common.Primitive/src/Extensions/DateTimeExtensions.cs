using System;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class DateTimeExtensions
    {
        /// <summary>
        /// Unspecified kind is taken as already UTC rather than converted from local time.
        /// </summary>
        public static DateTime ToUtc(this DateTime dateTime)
        {
            return dateTime.Kind switch
            {
                DateTimeKind.Unspecified => dateTime.SpecifyAsUtc(),
                _ => dateTime.ToUniversalTime()
            };
        }

        public static DateTime? ToUtc(this DateTime? dateTime) => dateTime?.ToUtc();

        /// <summary>
        /// Rebuilds from components, so ticks below one millisecond are dropped.
        /// </summary>
        public static DateTime SpecifyAsUtc(this DateTime dt) => new DateTime(dt.Year, dt.Month, dt.Day, dt.Hour, dt.Minute, dt.Second, dt.Millisecond, DateTimeKind.Utc);

        /// <summary>
        /// Despite the name this truncates to whole milliseconds, since 10000 ticks is 1 ms.
        /// </summary>
        public static DateTime TruncateMicroseconds(this DateTime dateTime) => Truncate(dateTime, TimeSpan.FromTicks(10000));

        /// <summary>
        /// Discards the milliseconds. Kind is preserved.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime TruncateMilliseconds(this DateTime dateTime) => Truncate(dateTime, TimeSpan.FromSeconds(1));

        /// <summary>
        /// Discards the seconds, milliseconds, microseconds, nanoseconds. Kind is preserved.
        /// </summary>
        /// <param name="dateTime"></param>
        /// <returns></returns>
        public static DateTime TruncateSeconds(this DateTime dateTime) => Truncate(dateTime, TimeSpan.FromMinutes(1));

        public static DateTime Truncate(this DateTime dateTime, TimeSpan timeSpan)
        {
            // A zero span would divide by zero in the modulo below.
            if (timeSpan == TimeSpan.Zero)
                return dateTime;
            // Removes the remainder of ticks past a span boundary. Example: 12:34:56.789 truncated
            // to 1 minute gives 12:34:00.
            return dateTime.AddTicks(-(dateTime.Ticks % timeSpan.Ticks));
        }

        public static DateTime TrimDate(this DateTime date, DateTimePrecision precision) => precision switch
        {
            DateTimePrecision.Month => new DateTime(date.Year, date.Month, 1, 0, 0, 0, date.Kind),
            DateTimePrecision.Day => new DateTime(date.Year, date.Month, date.Day, 0, 0, 0, date.Kind),
            DateTimePrecision.Hour => new DateTime(date.Year, date.Month, date.Day, date.Hour, 0, 0, date.Kind),
            DateTimePrecision.Minute => new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, 0, date.Kind),
            DateTimePrecision.Second => new DateTime(date.Year, date.Month, date.Day, date.Hour, date.Minute, date.Second, date.Kind),
            _ => date
        };

        public static DateTime RoundToNearestSecond(this DateTime dateTime)
        {
            // Rounds half up: 499 ms goes down to the second, 500 ms goes up to the next.
            double remainder = dateTime.Millisecond >= 500 ? 1000 - dateTime.Millisecond : -dateTime.Millisecond;
            return dateTime.AddMilliseconds(remainder).TrimDate(DateTimePrecision.Second);
        }

        /// <summary>
        /// Floors to a bucket aligned to the Unix epoch. Example: 90 seconds past epoch with
        /// 60-second periods gives 60 seconds past epoch.
        /// </summary>
        public static DateTime GetPeriod(this DateTime date, int secondsInPeriod)
        {
            // int multiplication; secondsInPeriod above about 2.1 million overflows.
            var periodMilliseconds = secondsInPeriod * 1000;
            return new DateTime(1970, 1, 1, 0, 0, 0, date.Kind).Add(TimeSpan.FromMilliseconds((date.ToUnixTimestampInMilliseconds() / periodMilliseconds) * periodMilliseconds));
        }

        /// <summary>
        /// Returns the number of nth calendar months from olderDate to futureDate.
        /// </summary>
        /// <param name="olderDate"></param>
        /// <param name="futureDate"></param>
        /// <returns></returns>
        public static int CalculateDateDifferenceInMonths(this DateTime olderDate, DateTime futureDate)
        {
            // Counts calendar month boundaries only, ignoring days: Jan 31 to Feb 1 gives 1.
            return futureDate.Month - olderDate.Month + (12 * (futureDate.Year - olderDate.Year));
        }

        /// <summary>
        /// Returns the earliest date after dateToAdvance that lies a whole number of calendar months before futureDate.
        /// </summary>
        /// <param name="dateToAdvance"></param>
        /// <param name="futureDate"></param>
        /// <returns></returns>
        public static DateTime CalculateExpectedMonthEnd(this DateTime dateToAdvance, DateTime futureDate)
        {
            var timeSpanMonths = dateToAdvance.CalculateDateDifferenceInMonths(futureDate);

            // If adding the timespan to the original end date is less than dateToAdvance, then we add a month to adjust 
            if (futureDate.AddMonths(-timeSpanMonths) <= dateToAdvance)
                timeSpanMonths--;

            var newMonthEnd = futureDate.AddMonths(-timeSpanMonths);

            // Only reachable when the month difference went negative, i.e. dateToAdvance is after
            // futureDate.
            if (newMonthEnd > futureDate && dateToAdvance != futureDate)
                return futureDate;

            return newMonthEnd;
        }

        /// <summary>
        /// Member order does not follow size; compare by name, not by numeric value.
        /// </summary>
        public enum DateTimePrecision
        {
            Hour,
            Minute,
            Second,
            Month,
            Day,
        }
    }
}
