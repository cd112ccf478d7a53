using System;

namespace Elrolix.Common.Primitive.Statistics.Interfaces;

/// <summary>
/// An item of a time series, keyed by the start of its period.
/// </summary>
public interface IPeriodic
{
    DateTime Period { get; set; }
}
