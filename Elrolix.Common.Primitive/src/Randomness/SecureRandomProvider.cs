using System;
using System.Security.Cryptography;

namespace Elrolix.Common.Primitive.Randomness;

/// <summary>
/// A CSPRNG provider that will generate random bytes or strings.
/// This is a managed wrapper around <see cref="System.Security.Cryptography.RandomNumberGenerator">RandomNumberGenerator.Create()</see>.
/// </summary>
public class SecureRandomProvider : ISecureRandomProvider, IDisposable
{
    private readonly RandomNumberGenerator _randomNumberGenerator;
    public SecureRandomProvider()
    {
        _randomNumberGenerator = RandomNumberGenerator.Create();
    }

    /// <summary>
    /// Base64 gives four characters per three bytes, so length bytes always yield at least length
    /// characters. Output may contain '+', '/' and '='.
    /// </summary>
    public string StringByLength(int length)
        => StringByBytes(length).Substring(0, length);

    /// <summary>
    /// The result is longer than numberOfBytes. For example, 16 bytes give 24 characters with
    /// padding.
    /// </summary>
    public string StringByBytes(int numberOfBytes)
        => Convert.ToBase64String(GetByBytes(numberOfBytes));

    public byte[] GetByBytes(int numberOfBytes)
    {
        byte[] byteArray = new byte[numberOfBytes];
        _randomNumberGenerator.GetBytes(byteArray);
        return byteArray;
    }

    /// <summary>
    /// Instances must not be used after Dispose.
    /// </summary>
    public void Dispose()
    {
        _randomNumberGenerator.Dispose();
    }
}
