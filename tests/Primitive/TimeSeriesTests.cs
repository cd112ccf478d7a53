/*
 * Tests how timestamps snap to period starts in a given UTC offset and how a series is padded with
 * empty periods across a range. It also tests how granularity strings parse.
 */
using Elrolix.Common.Primitive.Extensions;
using Elrolix.Common.Primitive.Models;
using Elrolix.Common.Primitive.Statistics.Models;
using Elrolix.Common.Primitive.Statistics.TestDoubles;
using Elrolix.Common.Primitive.Statistics.Utilities;
using Xunit;

namespace Elrolix.Tests.Primitive;

public class TimeSeriesTests
{
    /// <summary>
    /// All times fall on one UTC day, so expected period starts are easy to read.
    /// </summary>
    private static DateTime At(int hour, int minute, int second = 0) => new(2024, 3, 10, hour, minute, second, DateTimeKind.Utc);

    [Fact]
    public void RoundToNearestPeriod_TruncatesToPeriodStart_InTheGivenTimeZone()
    {
        // 10:14:30 falls in the five-minute period starting at 10:10, and 10:14 in the
        // fifteen-minute period starting at 10:00.
        Assert.Equal(At(10, 10), TimeSeriesUtilities.RoundToNearestPeriod(At(10, 14, 30), Granularity.FiveMinute, 0));
        Assert.Equal(At(10, 0), TimeSeriesUtilities.RoundToNearestPeriod(At(10, 14), Granularity.FifteenMinute, 0));
        // Local midnight at +5.5h is 18:30 UTC of the day before.
        Assert.Equal(At(18, 30).AddDays(-1), TimeSeriesUtilities.RoundToNearestPeriod(At(10, 14), Granularity.Day, 5.5));
    }

    [Fact]
    public void PadWithEmptyPeriods_FillsGaps_KeepsDataAndSortsLeftovers()
    {
        var stored = new FakePeriodic(At(10, 5));
        var offBoundary = new FakePeriodic(At(10, 7));

        // The range 10:01 to 10:10 starts from the 10:00 boundary, so five-minute periods at
        // 10:00, 10:05 and 10:10 are expected.
        var padded = TimeSeriesUtilities.PadWithEmptyPeriods(new List<FakePeriodic> { offBoundary, stored }, At(10, 1), At(10, 10), Granularity.FiveMinute, 0);

        // Empty entries are added for 10:00 and 10:10, and the stored 10:05 entry is used for its
        // period. The 10:07 entry lies off any boundary, yet it is kept and sorted into place.
        Assert.Equal(new[] { At(10, 0), At(10, 5), At(10, 7), At(10, 10) }, padded.Select(p => p.Period));
        Assert.Same(stored, padded[1]);
        Assert.Same(offBoundary, padded[2]);
    }

    [Fact]
    public void GranularityPeriod_ParsesUnitAndValue_AndCountsPoints()
    {
        GranularityPeriod period = "5M";

        Assert.Equal(TimeSpan.FromMinutes(5), period.TimeSpan);
        // "5M" parses with the unit in upper case and is written back in lower case.
        Assert.Equal("5m", period.ToString());
        // 10:00 to 10:11 holds three five-minute points: 10:00, 10:05 and 10:10.
        Assert.Equal(3, period.PointsInDateRange(At(10, 0), At(10, 11)));
        Assert.False(GranularityPeriod.TryParse("5x", out _));
        Assert.Equal(TimeSpan.FromMinutes(15), Granularity.FifteenMinute.ToTimeSpan());
    }
}
