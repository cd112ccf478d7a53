namespace Elrolix.Common.Primitive.Randomness;

/// <summary>
/// Cryptographically secure random bytes and strings.
/// </summary>
public interface ISecureRandomProvider
{
    string StringByLength(int length);

    string StringByBytes(int numberOfBytes);

    byte[] GetByBytes(int numberOfBytes);
}
