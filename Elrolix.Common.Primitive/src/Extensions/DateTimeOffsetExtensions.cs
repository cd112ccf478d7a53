/*
 * Formats a DateTimeOffset's offset, and trims or relabels values while keeping their clock ticks.
 */
using System;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class DateTimeOffsetExtensions
    {
        public static string OffsetString(this DateTimeOffset dateTimeOffset)
        {
            var offset = dateTimeOffset.Offset;
            // The hh format shows hours with no sign, so the sign is added as an escaped literal,
            // giving "+05:30" or "-03:00".
            var positivePrefix = offset < TimeSpan.Zero ? @"\-" : @"\+";
            return offset.ToString(positivePrefix + @"hh\:mm");
        }

        /// <summary>
        /// Ten ticks make one microsecond and 10,000 ticks one millisecond.
        /// </summary>
        public static DateTimeOffset TruncateToMicroseconds(this DateTimeOffset dateTimeOffset) => new DateTimeOffset(dateTimeOffset.Ticks - dateTimeOffset.Ticks % 10, dateTimeOffset.Offset);

        public static DateTimeOffset TruncateToMilliseconds(this DateTimeOffset dateTimeOffset) => new DateTimeOffset(dateTimeOffset.Ticks - dateTimeOffset.Ticks % 10000, dateTimeOffset.Offset);

        /// <summary>
        /// The clock time stays and only the offset becomes zero, so 10:00 +02:00 turns into 10:00
        /// +00:00, a different instant.
        /// </summary>
        public static DateTimeOffset SpecifyAsUtc(this DateTimeOffset dateTimeOffset) => new DateTimeOffset(dateTimeOffset.Ticks, TimeSpan.Zero);
    }
}
