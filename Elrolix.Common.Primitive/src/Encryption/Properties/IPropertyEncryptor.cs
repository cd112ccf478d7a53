namespace Elrolix.Common.Primitive.Encryption.Properties
{
    /// <summary>
    /// Encrypts or decrypts, in place, the properties of an instance marked with <see cref="EncryptPropertyAttribute"/>.
    /// </summary>
    public interface IPropertyEncryptor<T> where T : class
    {
        void EncryptProperties(T instance);

        void DecryptProperties(T instance);
    }
}
