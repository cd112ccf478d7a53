/*
 * DateProvider subclass that adds no members and inherits all behavior unchanged.
 */
using Elrolix.Common.Primitive.DateProvider;

namespace Mindscape.Elrolix.Common.Interfaces.Utilities
{
    public class StubbableDateProvider : DateProvider
    {

    }
}
