namespace Mindscape.Elrolix.Common.Interfaces.Utilities
{
    /// <summary>
    /// Source of the current time, so callers can be given a substitute clock.
    /// </summary>
    public interface IDateProvider
    {
        DateTime UtcNow { get; }
    }
}
