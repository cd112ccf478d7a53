/*
 * Marks a string property for PropertyEncryptor to encrypt and decrypt.
 */
using System;

namespace Elrolix.Common.Primitive.Encryption.Properties
{
    [AttributeUsage(AttributeTargets.Property)]
    public class EncryptPropertyAttribute : Attribute
    {
    }
}
