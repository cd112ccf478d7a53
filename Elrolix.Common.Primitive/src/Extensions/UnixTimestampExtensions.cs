/*
 * Converts DateTime values to and from seconds or milliseconds since the UTC Unix epoch; the From
 * methods return values with Kind Utc.
 */
using System;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class UnixTimestampExtensions
    {
        public static readonly DateTime UnixEpoch = new(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>
        /// DateTime subtraction ignores Kind, so the input is treated as UTC, and the cast
        /// truncates toward zero, e.g. 1.9 s gives 1.
        /// </summary>
        public static long ToUnixTimestamp(this DateTime dateTime) => (long)(dateTime - UnixEpoch).TotalSeconds;

        public static DateTime FromUnixTimestamp(this long unixTimestamp) => UnixEpoch.AddSeconds(unixTimestamp);

        public static long ToUnixTimestampInMilliseconds(this DateTime dateTime) => (long)(dateTime - UnixEpoch).TotalMilliseconds;

        public static DateTime FromUnixTimestampInMilliseconds(this long unixTimestamp) => UnixEpoch.AddMilliseconds(unixTimestamp);
    }
}
