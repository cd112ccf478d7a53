using System;
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Agent.Sampling;

/// <summary>
/// A bucket that starts full and gains refillAmount tokens (up to capacity) for each whole interval
/// that passes. Times are given by the caller, so one "now" serves a whole sampling decision.
/// </summary>
public class TokenBucket
{
    private readonly int _capacity;
    private readonly int _refillAmount;
    private readonly TimeSpan _interval;
    private int _tokens;
    private DateTime _lastRefill;
    private DateTime _lastConsumeAttempt;

    public TokenBucket(IDateProvider dateProvider, int capacity, int refillAmount, TimeSpan interval, DateTime now)
    {
        _capacity = capacity;
        _refillAmount = refillAmount;
        _interval = interval;
        _tokens = capacity;
        _lastRefill = now;
        _lastConsumeAttempt = now;
    }

    /// <summary>
    /// Takes the tokens when enough are left; otherwise takes none and returns false.
    /// </summary>
    public bool Consume(int tokens, DateTime now)
    {
        Refill(now);
        _lastConsumeAttempt = now;

        if (_tokens < tokens)
        {
            return false;
        }

        _tokens -= tokens;
        return true;
    }

    /// <summary>
    /// A bucket that is full again and has not been asked for tokens for at least one interval holds
    /// no state worth keeping: a new bucket would behave the same.
    /// </summary>
    public bool IsExpired(DateTime now)
    {
        Refill(now);
        return _tokens >= _capacity && now - _lastConsumeAttempt >= _interval;
    }

    /// <summary>
    /// Whole intervals only; the part of an interval already begun carries over to the next call.
    /// </summary>
    private void Refill(DateTime now)
    {
        if (now < _lastRefill + _interval)
        {
            return;
        }

        var intervals = (now - _lastRefill).Ticks / _interval.Ticks;
        _tokens = (int)Math.Min(_capacity, _tokens + intervals * _refillAmount);
        _lastRefill = _lastRefill.AddTicks(intervals * _interval.Ticks);
    }
}
