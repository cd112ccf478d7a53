/*
 * Pairs a point in time with a count for one period.
 */
using System;

namespace Elrolix.Common.Primitive.Statistics.Models;

public class PeriodCount
{
    public DateTime DateTime { get; set; }
    public long Count { get; set; }
}
