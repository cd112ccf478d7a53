/*
 * Sends all encryption to the primary implementation, while Decrypt falls back to the legacy
 * implementation so text produced by the legacy scheme still decrypts. The caller sees an
 * exception only when both decryptions throw, and that exception is the legacy one.
 */
using Microsoft.Extensions.Logging;
using System;

namespace Elrolix.Common.Primitive.Encryption
{
    /// <summary>
    /// Composite two way encryption that provides a fallback mechanism for backwards compatibility.
    /// </summary>
    public class CompositeTwoWayEncryption : ITwoWayEncryption
    {
        private readonly ITwoWayEncryption _primaryEncryption;
        private readonly ITwoWayEncryption _legacyEncryption;
        private readonly ILogger _logger;

        public CompositeTwoWayEncryption(ITwoWayEncryption primaryEncryption, ITwoWayEncryption legacyEncryption, ILogger logger)
        {
            _primaryEncryption = primaryEncryption ?? throw new ArgumentNullException(nameof(primaryEncryption));
            _legacyEncryption = legacyEncryption ?? throw new ArgumentNullException(nameof(legacyEncryption));
            _logger = logger;
        }

        public string Encrypt(string unencrypted)
        {
            return _primaryEncryption.Encrypt(unencrypted);
        }

        public string Decrypt(string encrypted)
        {
            // Any exception from the primary triggers the fallback, not only authentication
            // failures, and each fallback is logged as an error.
            try
            {
                return _primaryEncryption.Decrypt(encrypted);
            }
            catch (Exception primaryException)
            {
                _logger.LogError(primaryException, "Primary decryption failed. Falling back to legacy encryption");

                try
                {
                    return _legacyEncryption.Decrypt(encrypted);
                }
                catch (Exception legacyException)
                {
                    // The encrypted input is attached to the legacy exception's Data before the
                    // bare throw rethrows it with its stack trace intact.
                    legacyException.Data.Add("EncryptedText", encrypted);
                    _logger.LogError(legacyException, "Legacy decryption also failed. Check exception data for the encrypted text");
                    throw;
                }
            }
        }
    }
}
