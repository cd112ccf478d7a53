/*
 * Exposes one shared DateProvider, created once, as an IDateProvider.
 */
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Common.Interfaces.Utilities
{
    public class DateProviderFactory
    {
        public static IDateProvider Instance { get; } = new DateProvider();
    }
}
