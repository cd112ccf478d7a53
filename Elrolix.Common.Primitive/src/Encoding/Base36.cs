using System;
using System.Collections.Generic;

namespace Elrolix.Common.Primitive.Encoding
{
    public static class Base36
    {
        /// <summary>
        /// Do not change this. 
        /// Try instead to place new characters at the end of the string.
        /// That preserves backward-compatibility with all Base36-encoded items.
        /// Adding characters in the middle of the string or changing the order of characters
        /// will break backward-compatibility.
        /// </summary>
        private const string CharList = "0123456789abcdefghijklmnopqrstuvwxyz";

        private static readonly char[] CharArray = CharList.ToCharArray();

        public static string ToBase36Identifier(this long input)
        {
            // Negative input yields an empty string. Zero also yields an empty string, since the
            // loop never runs.
            if (input < 0) return string.Empty;

            var stack = new Stack<char>();

            while(input != 0)
            {
                // Digits come out least significant first; the stack reverses them. Example: 1295
                // gives "zz".
                stack.Push(CharArray[input % 36]);
                input /= 36;
            }

            return new string(stack.ToArray());
        }

        public static long FromBase36Identifier(this string input)
        {
            if (input is null) return -1;

            // Upper-case input decodes the same as lower-case.
            var lowerCaseInput = input.ToLower();

            long value = 0;
            int i = 0;

            for (int j = lowerCaseInput.Length - 1; j >= 0; j--)
            {
                // A character outside CharList has IndexOf -1 and silently subtracts; long inputs
                // overflow without error.
                value = value + (CharList.IndexOf(lowerCaseInput[j]) * (long)Math.Pow(36, i));
                i++;
            }

            return value;
        }
    }
}
