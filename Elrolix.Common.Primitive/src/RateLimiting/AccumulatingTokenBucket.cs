using System;
using System.Threading;
using Elrolix.Common.Primitive.DateProvider;

namespace Elrolix.Common.Primitive.RateLimiting;

/// <summary>
/// A simple counter that can reset itself on a timer, and returns the previous number count for the time frame when it resets
/// </summary>
public class AccumulatingTokenBucket
{
    private readonly IDateProvider _dateProvider;
    private readonly int _capacity;
    private readonly TimeSpan _resetInterval;
    private readonly object _resetLock = new object();
    private DateTime _nextReset;

    private int _count;

    public AccumulatingTokenBucket(int capacity, TimeSpan resetInterval, IDateProvider dateProvider)
    {
        _capacity = capacity;
        _resetInterval = resetInterval;
        _dateProvider = dateProvider;
        _nextReset = _dateProvider.UtcNow.Add(resetInterval);
        _count = 0;
    }

    /// <summary>
    /// Returns false once the count passes capacity, but the counter keeps rising. The second value
    /// is non-null only on the call that triggered a reset.
    /// </summary>
    public (bool success, int? countFromLastWindow) TryIncrement()
    {
        // Resetting before incrementing makes the first call of a new window count towards that
        // window.
        var prevWindowCount = ResetIfNecessary();

        return (Interlocked.Increment(ref _count) <= _capacity, prevWindowCount);
    }
    
    public int? ResetIfNecessary()
    {
        var prevWindowCount = (int?)null;
        // Checked twice, first without the lock to skip locking on the hot path, then inside it so
        // only one thread resets.
        if (_dateProvider.UtcNow >= _nextReset)
        {
            lock (_resetLock)
            {
                if (_dateProvider.UtcNow >= _nextReset)
                {
                    // Read and zeroed in one step, so no increment from another thread is lost.
                    prevWindowCount = Interlocked.Exchange(ref _count, 0);
                    // The next window starts from the moment of reset, not the previous boundary,
                    // so windows drift after idle periods.
                    _nextReset = _dateProvider.UtcNow.Add(_resetInterval);
                }
            }
        }

        return prevWindowCount;
    }

    public int Capacity => _capacity;
    public int Count => _count;
    public TimeSpan ResetInterval => _resetInterval;
}
