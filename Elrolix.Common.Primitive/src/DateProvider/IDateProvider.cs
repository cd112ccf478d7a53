using System;

namespace Elrolix.Common.Primitive.DateProvider;

/// <summary>
/// Source of the current time, so code that depends on it can be given a controllable clock.
/// </summary>
public interface IDateProvider
{
    DateTime UtcNow { get; }
}
