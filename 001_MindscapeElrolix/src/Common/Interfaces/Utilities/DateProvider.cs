namespace Mindscape.Elrolix.Common.Interfaces.Utilities
{
    /// <summary>
    /// Reads the system clock.
    /// </summary>
    public class DateProvider : IDateProvider
    {
        public virtual DateTime UtcNow => DateTime.UtcNow;
    }
}
