/*
 * Checks that the bucket admits up to its capacity per interval and that a full interval on the
 * injected clock resets it. The reset also reports how many attempts the finished window saw.
 */
using Elrolix.Common.Primitive.DateProvider;
using Elrolix.Common.Primitive.RateLimiting;
using Xunit;

namespace Elrolix.Tests.Primitive;

public class AccumulatingTokenBucketTests
{
    private class FakeDateProvider : IDateProvider
    {
        public DateTime UtcNow { get; set; } = new(2024, 1, 1, 0, 0, 0, DateTimeKind.Utc);
    }

    [Fact]
    public void RefusesPastCapacity_AndResetsAfterInterval_ReportingLastWindowCount()
    {
        var clock = new FakeDateProvider();
        var bucket = new AccumulatingTokenBucket(2, TimeSpan.FromMinutes(1), clock);

        Assert.Equal((true, null), bucket.TryIncrement());
        Assert.Equal((true, null), bucket.TryIncrement());
        Assert.Equal((false, null), bucket.TryIncrement());

        clock.UtcNow = clock.UtcNow.AddSeconds(59);
        Assert.Equal((false, null), bucket.TryIncrement());

        clock.UtcNow = clock.UtcNow.AddSeconds(1);
        // At exactly 60 s the window resets. The reported 4 counts both admitted and both refused
        // attempts, and this attempt starts the new window at 1.
        Assert.Equal((true, 4), bucket.TryIncrement());
        Assert.Equal(1, bucket.Count);
        Assert.Null(bucket.ResetIfNecessary());
    }
}
