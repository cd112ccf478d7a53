/*
 * Converts between GranularityPeriodUnit values and the letters s, m, h and d used in granularity
 * strings such as "15m". Parsing lowercases the input first, so 'H' and 'h' both give Hours, while
 * ToChar always returns the lowercase letter; any other letter or unit throws
 * ArgumentOutOfRangeException.
 */
using Elrolix.Common.Primitive.Models;
using System;

namespace Elrolix.Common.Primitive.Extensions;

public static class GranularityPeriodUnitExtensions
{
    private const char SecondsChar = 's';
    private const char MinutesChar = 'm';
    private const char HoursChar = 'h';
    private const char DaysChar = 'd';

    public static GranularityPeriodUnit ToGranularityPeriodUnit(this char granularityUnitChar) => char.ToLowerInvariant(granularityUnitChar) switch
    {
        SecondsChar => GranularityPeriodUnit.Seconds,
        MinutesChar => GranularityPeriodUnit.Minutes,
        HoursChar => GranularityPeriodUnit.Hours,
        DaysChar => GranularityPeriodUnit.Days,
        _ => throw new ArgumentOutOfRangeException(nameof(granularityUnitChar), granularityUnitChar, $"Could not parse '{granularityUnitChar}' to {nameof(GranularityPeriodUnit)}. Supported values are '{SecondsChar}', '{MinutesChar}', '{HoursChar}' and '{DaysChar}'.")
    };

    /// <summary>
    /// For the four units a round trip keeps the value: Hours gives 'h', which parses back to
    /// Hours.
    /// </summary>
    public static char ToChar(this GranularityPeriodUnit granularityPeriodUnit) => granularityPeriodUnit switch
    {
        GranularityPeriodUnit.Seconds => SecondsChar,
        GranularityPeriodUnit.Minutes => MinutesChar,
        GranularityPeriodUnit.Hours => HoursChar,
        GranularityPeriodUnit.Days => DaysChar,
        _ => throw new ArgumentOutOfRangeException(nameof(granularityPeriodUnit), granularityPeriodUnit, $"Unsupported {nameof(GranularityPeriodUnit)}: '{granularityPeriodUnit}'")
    };
}
