/*
 * Encrypts a string with AES under a new random IV, then authenticates the IV and ciphertext with
 * HMAC-SHA256 under a separate key, and packs HMAC, IV and ciphertext into one Base62 string.
 * Decrypt reverses this: it splits off the first 32 bytes, recomputes the HMAC over the rest, and
 * runs AES decryption only when the two match. Both keys are checked once in the constructor and
 * kept for the life of the instance.
 */
using Elrolix.Common.Primitive.Encoding;
using System;
using System.Collections.Generic;
using System.IO;
using System.Security;
using System.Security.Cryptography;

namespace Elrolix.Common.Primitive.Encryption
{
    /// <summary>
    /// Encrypts/decrypts a string using AES encryption with an added HMAC for an additional level of
    /// authentication and integrity checking.
    /// 
    /// Reference page 24: http://csrc.nist.gov/archive/2003-800-37-draft/encrypt-mac_rpt.pdf
    /// </summary>
    public class AesHmacTwoWayEncryption : ITwoWayEncryption
    {
        /// <summary>
        /// 32 bytes is 256 bits, the size both keys must have; the HMAC length is the fixed SHA-256
        /// output size that Decrypt uses to split a package.
        /// </summary>
        private const short ExpectedKeySizeInBytes = 32;
        private const short HmacSha256LengthInBytes = 32;
        private readonly byte[] _aesKey;
        private readonly byte[] _hmacKey;

        public AesHmacTwoWayEncryption(byte[] aesKey, byte[] hmacKey)
        {
            if (!KeyIsValid(aesKey))
                throw new ArgumentException($"AES key must be: not null, {ExpectedKeySizeInBytes * 8} bits long and not entirely comprised of repeating bytes", nameof(aesKey));

            if (!KeyIsValid(hmacKey))
                throw new ArgumentException($"HMAC key must be: not null, {ExpectedKeySizeInBytes * 8} bits long and not entirely comprised of repeating bytes", nameof(hmacKey));

            _aesKey = aesKey;
            _hmacKey = hmacKey;
        }

        public string Encrypt(string unencrypted)
        {
            if (unencrypted is null)
                throw new ArgumentNullException(nameof(unencrypted));

            var encryptedText = EncryptWithAes(unencrypted);
            var hmac = ComputeHmac(encryptedText);
            // Package layout: bytes 0–31 hold the HMAC, then come the 16-byte IV and the
            // ciphertext, because EncryptWithAes has already prepended the IV.
            var result = new byte[hmac.Length + encryptedText.Length];
            Buffer.BlockCopy(hmac, 0, result, 0, hmac.Length);
            Buffer.BlockCopy(encryptedText, 0, result, hmac.Length, encryptedText.Length);

            return result.ToBase62();
        }

        /// <summary>
        /// Decrypts a string previously encrypted with this class.
        /// </summary>
        /// <param name="encrypted">The encrypted text to be decrypted</param>
        /// <returns></returns>
        public string Decrypt(string encrypted)
        {
            if (string.IsNullOrEmpty(encrypted))
                throw new ArgumentException("Encrypted text cannot be null or empty.", nameof(encrypted));

            var encryptedPackageBytes = encrypted.FromBase62();

            var hmacFromPackage = new byte[HmacSha256LengthInBytes];
            Buffer.BlockCopy(encryptedPackageBytes, 0, hmacFromPackage, 0, hmacFromPackage.Length);

            var encryptedBytes = new byte[encryptedPackageBytes.Length - hmacFromPackage.Length];
            Buffer.BlockCopy(encryptedPackageBytes, hmacFromPackage.Length, encryptedBytes, 0, encryptedBytes.Length);

            // The HMAC is checked before any AES work, so a changed or foreign package fails with
            // SecurityException and never reaches the decryptor.
            var hmacFromIncomingBytes = ComputeHmac(encryptedBytes);
            if (!CompareHmacs(hmacFromPackage, hmacFromIncomingBytes))
            {
                throw new SecurityException("HMAC validation failed.");
            }

            return DecryptWithAes(encryptedBytes);
        }

        /// <summary>
        /// Accepts only 32-byte keys whose bytes are not all one value; the loop returns true at
        /// the first byte that differs from key[0], so a key of 32 copies of any single byte is
        /// rejected.
        /// </summary>
        private bool KeyIsValid(byte[] key)
        {
            if (key is null || key.Length != ExpectedKeySizeInBytes)
            {
                return false;
            }

            var firstByte = key[0];
            for (var i = 1; i < key.Length; i++)
            {
                if (key[i] != firstByte)
                {
                    return true;
                }
            }

            return false;
        }

        private byte[] EncryptWithAes(string unencrypted)
        {
            using (var aesAlgorithm = Aes.Create())
            {
                aesAlgorithm.Key = _aesKey;
                // A new IV on each call means encrypting the same text twice gives different
                // packages.
                aesAlgorithm.GenerateIV();
                var IV = aesAlgorithm.IV;

                var encryptor = aesAlgorithm.CreateEncryptor(aesAlgorithm.Key, IV);

                using (var encryptedStream = new MemoryStream())
                {
                    // The IV is written in plain before the ciphertext so DecryptWithAes can read
                    // it back from the first block.
                    encryptedStream.Write(IV, 0, IV.Length);
                    using (var cryptoStream = new CryptoStream(encryptedStream, encryptor, CryptoStreamMode.Write))
                    {
                        using (var encryptWriter = new StreamWriter(cryptoStream))
                        {
                            encryptWriter.Write(unencrypted);
                        }
                    }
                    // ToArray runs only after the CryptoStream is disposed, which writes the final
                    // padded block; reading before that would leave the block out.
                    return encryptedStream.ToArray();
                }
            }
        }

        private string DecryptWithAes(byte[] encrypted)
        {
            using (var aesAlgorithm = Aes.Create())
            {
                // The first BlockSize / 8 bytes (16 for AES) are the IV; the rest of the array
                // goes to the decrypting stream.
                var IVandEncryptedContent = new byte[aesAlgorithm.BlockSize / 8];
                Array.Copy(encrypted, 0, IVandEncryptedContent, 0, IVandEncryptedContent.Length);
                aesAlgorithm.IV = IVandEncryptedContent;
                aesAlgorithm.Key = _aesKey;

                var decryptor = aesAlgorithm.CreateDecryptor(aesAlgorithm.Key, aesAlgorithm.IV);

                using (var encryptedStream =
                    new MemoryStream(encrypted, IVandEncryptedContent.Length,
                        encrypted.Length - IVandEncryptedContent.Length))
                {
                    using (var cryptoStream = new CryptoStream(encryptedStream, decryptor, CryptoStreamMode.Read))
                    {
                        using (var reader = new StreamReader(cryptoStream))
                        {
                            return reader.ReadToEnd();
                        }
                    }
                }
            }
        }

        private byte[] ComputeHmac(byte[] data)
        {
            using (var hmacSha256 = new HMACSHA256(_hmacKey))
            {
                return hmacSha256.ComputeHash(data);
            }
        }

        /// <summary>
        /// Goes over every byte pair rather than stopping at the first mismatch, OR-ing each XOR
        /// into one accumulator; because it starts from the XOR of the two lengths, arrays of
        /// different length also fail, e.g. 32 ^ 31 = 63.
        /// </summary>
        private static bool CompareHmacs(IReadOnlyList<byte> hmac1, IReadOnlyList<byte> hmac2)
        {
            var differentBytes = hmac1.Count ^ hmac2.Count;
            // Xor all the bytes. The result will be 0-byte if both
            // are identical
            for (var i = 0; i < hmac1.Count && i < hmac2.Count; i++)
            {
                differentBytes |= hmac1[i] ^ hmac2[i];
            }
            return differentBytes == 0;
        }
    }
}
