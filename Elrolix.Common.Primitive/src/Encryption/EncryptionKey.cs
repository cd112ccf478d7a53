/*
 * Produces random key bytes from the platform's cryptographic generator; the length is
 * keyLengthInBits / 8 with integer division, so 256 gives the 32 bytes that
 * AesHmacTwoWayEncryption requires.
 */
using System;
using System.Security.Cryptography;

namespace Elrolix.Common.Primitive.Encryption
{
    /// <summary>
    /// Utility class to generate encryption keys
    /// </summary>
    public static class EncryptionKey
    {
        public static byte[] Generate(ushort keyLengthInBits)
        {
            var key = new byte[keyLengthInBits / 8];
            RandomNumberGenerator.Fill(key);
            return key;
        }

        public static string GenerateAsBase64(ushort keyLengthInBits) => Convert.ToBase64String(Generate(keyLengthInBits));
    }
}
