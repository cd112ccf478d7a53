using System;
using Elrolix.Common.Primitive.Models;

namespace Elrolix.Common.Primitive.Extensions
{
    public static class GranularityExtensions
    {
        /// <summary>
        /// Gets the number of points within a given date range for a specific <see cref="GranularityPeriod"/>.
        /// </summary>
        /// <param name="granularityPeriod">The <see cref="GranularityPeriod"/> to calculate on.</param>
        /// <param name="start">The start of the date range</param>
        /// <param name="end">The end of the date range</param>
        /// <returns></returns>
        public static int PointsInDateRange(this GranularityPeriod granularityPeriod, DateTimeOffset start, DateTimeOffset end)
        {
            // Partial buckets count as a whole point: 61 minutes at "1h" gives 2; a negative range
            // gives zero or negative.
            var span = end - start;
            var spanForOneGranularity = granularityPeriod.TimeSpan;
            return (int)Math.Ceiling(span.Ticks / (double)spanForOneGranularity.Ticks);
        }
    }
}
