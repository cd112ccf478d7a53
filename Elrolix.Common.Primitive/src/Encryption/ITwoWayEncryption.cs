namespace Elrolix.Common.Primitive.Encryption
{
    /// <summary>
    /// Encrypts text so that it can be decrypted again with the same keys.
    /// </summary>
    public interface ITwoWayEncryption
    {
        string Encrypt(string unencrypted);

        string Decrypt(string encrypted);
    }
}
