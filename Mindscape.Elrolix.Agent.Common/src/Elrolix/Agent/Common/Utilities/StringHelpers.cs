/*
 * Prefix test that compares characters one by one with exact, case-sensitive equality, returning
 * false when either string is null.
 */
namespace Elrolix.Agent.Common.Utilities
{
    public static class StringHelpers
    {
        public static bool FastStartsWith(this string str, string startsWith)
        {
            if (str is null || startsWith is null)
            {
                return false;
            }

            if (str.Length < startsWith.Length)
            {
                return false;
            }

            // An empty prefix skips the loop and returns true.
            for (int i = 0; i < startsWith.Length; i++)
            {
                if (str[i] != startsWith[i])
                {
                    return false;
                }
            }

            return true;
        }
    }
}
