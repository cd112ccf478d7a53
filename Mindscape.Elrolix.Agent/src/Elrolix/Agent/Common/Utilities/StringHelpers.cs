/*
 * Tests whether a string begins with a given prefix by comparing characters one by one, offered as
 * an extension method on string.
 */
namespace Elrolix.Agent.Common.Utilities;

public static class StringHelpers
{
    public static bool FastStartsWith(this string str, string startsWith)
    {
        // Null on either side gives false instead of throwing, while an empty prefix gives true
        // because the loop never runs.
        if (str == null || startsWith == null)
        {
            return false;
        }

        if (str.Length < startsWith.Length)
        {
            return false;
        }

        // Compares exact char values with no culture or case folding, so "Abc" does not start with
        // "ab".
        for (var charIndex = 0; charIndex < startsWith.Length; charIndex++)
        {
            if (str[charIndex] != startsWith[charIndex])
            {
                return false;
            }
        }

        return true;
    }
}
