namespace Elrolix.Common.Primitive.Statistics.Models;

/// <summary>
/// Width of the periods a time series is bucketed into. All is treated like Second.
/// </summary>
public enum Granularity
{
    All,
    Second,
    Minute,
    FiveMinute,
    TenMinute,
    FifteenMinute,
    Hour,
    Day
}
