/*
 * Issues thread-safe sequence numbers that wrap from 2,000,000 back to 1, and compares two such
 * numbers across the wrap.
 */
namespace Mindscape.Elrolix.Agent.Trace
{
    internal static class TraceSequence
    {
        internal const int MaximumValue = 2_000_000;
        internal static int Next(ref int current)
        {
            int original, incremented;
            do
            {
                original = Volatile.Read(ref current);
                incremented = original >= MaximumValue ? 1 : original + 1;
            }
            while (Interlocked.CompareExchange(ref current, incremented, original) != original);
            return incremented;
        }
        internal static bool IsAtOrAfter(int candidate, int reference)
        {
            if (candidate <= 0 || reference <= 0 || candidate > MaximumValue || reference > MaximumValue)
                return candidate >= reference;
            // The forward distance from reference is taken modulo the range, and up to half the
            // range counts as at-or-after. For example, candidate 5 and reference 1,999,990 give
            // delta −1,999,985 + 2,000,000 = 15, so the result is true.
            var delta = candidate - reference;
            if (delta < 0)
                delta += MaximumValue;
            return delta <= MaximumValue / 2;
        }
    }
}
