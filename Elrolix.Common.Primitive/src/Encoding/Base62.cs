using System;
using System.Numerics;

namespace Elrolix.Common.Primitive.Encoding
{
    /// <summary>
    /// Encodes bytes as text of the characters [0-9A-Za-z] only, and back.
    /// </summary>
    public static class Base62
    {
        private const string CharList = "0123456789ABCDEFGHIJKLMNOPQRSTUVWXYZabcdefghijklmnopqrstuvwxyz";

        /// <summary>
        /// The bytes are read as one big-endian number written in base 62. Each leading zero byte
        /// becomes a leading '0', so leading zeros survive the round trip.
        /// </summary>
        public static string ToBase62(this byte[] input)
        {
            var leadingZeros = 0;
            while (leadingZeros < input.Length && input[leadingZeros] == 0)
                leadingZeros++;

            var value = new BigInteger(input, isUnsigned: true, isBigEndian: true);
            var digits = new System.Text.StringBuilder();
            while (value > 0)
            {
                value = BigInteger.DivRem(value, 62, out var remainder);
                digits.Insert(0, CharList[(int)remainder]);
            }

            return new string('0', leadingZeros) + digits;
        }

        /// <summary>
        /// Reverses ToBase62. A character outside [0-9A-Za-z] throws FormatException.
        /// </summary>
        public static byte[] FromBase62(this string input)
        {
            var leadingZeros = 0;
            while (leadingZeros < input.Length && input[leadingZeros] == '0')
                leadingZeros++;

            var value = BigInteger.Zero;
            foreach (var c in input)
            {
                var digit = CharList.IndexOf(c);
                if (digit < 0)
                    throw new FormatException($"'{c}' is not a Base62 character.");
                value = value * 62 + digit;
            }

            var bytes = value.IsZero ? Array.Empty<byte>() : value.ToByteArray(isUnsigned: true, isBigEndian: true);
            var result = new byte[leadingZeros + bytes.Length];
            Buffer.BlockCopy(bytes, 0, result, leadingZeros, bytes.Length);
            return result;
        }
    }
}
