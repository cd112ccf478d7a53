/*
 * Encrypts or decrypts, in place, each public string property that is marked with
 * EncryptPropertyAttribute, using the injected ITwoWayEncryption for each value. Both public
 * methods share one reflection walk and differ only in direction.
 */
using System;
using System.Linq;

namespace Elrolix.Common.Primitive.Encryption.Properties
{
    /// <inheritdoc />
    public class PropertyEncryptor<T> : IPropertyEncryptor<T> where T : class
    {
        private readonly ITwoWayEncryption _twoWayEncryption;

        public PropertyEncryptor(ITwoWayEncryption twoWayEncryption)
        {
            _twoWayEncryption = twoWayEncryption;
        }

        public void EncryptProperties(T instance)
        {
            ProcessProperties(instance, isEncrypting: true);
        }

        public void DecryptProperties(T instance)
        {
            ProcessProperties(instance, isEncrypting: false);
        }
        
        private void ProcessProperties(T instance, bool isEncrypting)
        {
            // Properties come from the runtime type of the instance, not from T, so marked
            // properties declared on a subclass are processed too.
            var encryptedProperties = instance.GetType().GetProperties()
                .Where(prop => Attribute.IsDefined(prop, typeof(EncryptPropertyAttribute)));

            foreach (var encryptedProperty in encryptedProperties)
            {
                // Properties are handled one at a time, so a marked non-string property throws
                // only after the earlier ones have already been changed.
                if (encryptedProperty.PropertyType != typeof(string))
                {
                    throw new InvalidOperationException($"{nameof(PropertyEncryptor<T>)} only supports encryption of string properties at this time");
                }

                // Null values are skipped and stay null.
                if (encryptedProperty.GetValue(instance) is string value)
                {
                    var newValue = isEncrypting ? _twoWayEncryption.Encrypt(value) : _twoWayEncryption.Decrypt(value);
                    encryptedProperty.SetValue(instance, newValue);
                }
            }
        }
    }
}
