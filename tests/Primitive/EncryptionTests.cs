/*
 * Tests the AES/HMAC string encryption and a composite that encrypts with a primary and decrypts
 * with a fallback. It also tests an encryptor that rewrites string properties marked with
 * EncryptProperty. Each NewAes call makes an instance with two freshly generated 256-bit keys, so
 * text from one instance is not expected to decrypt with another.
 */
using System.Security;
using Elrolix.Common.Primitive.Encryption;
using Elrolix.Common.Primitive.Encryption.Properties;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace Elrolix.Tests.Primitive;

public class EncryptionTests
{
    private static AesHmacTwoWayEncryption NewAes() => new(EncryptionKey.Generate(256), EncryptionKey.Generate(256));

    [Fact]
    public void AesHmac_RoundTrips_AndRefusesTamperedText()
    {
        var aes = NewAes();
        var encrypted = aes.Encrypt("secret ключ");

        Assert.Matches("^[0-9A-Za-z]+$", encrypted);
        Assert.Equal("secret ключ", aes.Decrypt(encrypted));

        // Changing only the last character must be caught. The replacement character always
        // differs from the original.
        var last = encrypted[^1] == 'a' ? 'b' : 'a';
        Assert.Throws<SecurityException>(() => aes.Decrypt(encrypted[..^1] + last));
        // Decrypting with another instance's keys must also throw SecurityException.
        Assert.Throws<SecurityException>(() => NewAes().Decrypt(encrypted));
    }

    [Fact]
    public void Composite_WritesWithPrimary_AndFallsBackToLegacyOnDecrypt()
    {
        var primary = NewAes();
        var legacy = NewAes();
        var composite = new CompositeTwoWayEncryption(primary, legacy, NullLogger.Instance);

        Assert.Equal("new", primary.Decrypt(composite.Encrypt("new")));
        // Decryption falls back to the legacy instance, and text that neither instance made still
        // throws.
        Assert.Equal("old", composite.Decrypt(legacy.Encrypt("old")));
        Assert.Throws<SecurityException>(() => composite.Decrypt(NewAes().Encrypt("foreign")));
    }

    public class Account
    {
        [EncryptProperty] public string Secret { get; set; }
        [EncryptProperty] public string Missing { get; set; }
        public string Plain { get; set; }
    }

    public class BadAccount
    {
        [EncryptProperty] public int Pin { get; set; }
    }

    [Fact]
    public void PropertyEncryptor_EncryptsOnlyMarkedStringProperties()
    {
        var aes = NewAes();
        var account = new Account { Secret = "s", Plain = "p" };
        var encryptor = new PropertyEncryptor<Account>(aes);

        encryptor.EncryptProperties(account);
        Assert.Equal("s", aes.Decrypt(account.Secret));
        Assert.Equal("p", account.Plain);
        // The marked but unset property stays null after encryption.
        Assert.Null(account.Missing);

        encryptor.DecryptProperties(account);
        Assert.Equal("s", account.Secret);

        // A marked property that is not a string makes encryption throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => new PropertyEncryptor<BadAccount>(aes).EncryptProperties(new BadAccount()));
    }
}
