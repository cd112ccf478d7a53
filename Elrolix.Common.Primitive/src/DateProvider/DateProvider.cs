using System;

namespace Elrolix.Common.Primitive.DateProvider;

/// <summary>
/// Reads the system clock. Not sealed, so substitutable subclasses can be made.
/// </summary>
public class DateProvider : IDateProvider
{
    public static DateProvider Instance { get; } = new();

    public virtual DateTime UtcNow => DateTime.UtcNow;
}
