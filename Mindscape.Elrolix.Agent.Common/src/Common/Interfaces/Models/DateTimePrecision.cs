namespace Mindscape.Elrolix.Common.Interfaces.Models
{
    /// <summary>
    /// The smallest date part kept when a date is trimmed.
    /// </summary>
    public enum DateTimePrecision
    {
        Month,
        Day,
        Hour,
        Minute,
        Second
    }
}
