namespace Elrolix.Common.Primitive.Models;

/// <summary>
/// The unit of a GranularityPeriod, written as 's', 'm', 'h' or 'd'.
/// </summary>
public enum GranularityPeriodUnit
{
    Seconds,
    Minutes,
    Hours,
    Days
}
