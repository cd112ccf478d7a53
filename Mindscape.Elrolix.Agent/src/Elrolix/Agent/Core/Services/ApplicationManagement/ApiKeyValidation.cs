namespace Elrolix.Agent.Core.Services.ApplicationManagement;

/// <summary>
/// An application API key is Base64 text that decodes to 16-64 bytes.
/// </summary>
public static class ApiKeyValidation
{
    /// <summary>
    /// The normalized key is the decoded bytes encoded again, so surrounding or embedded whitespace
    /// is dropped and the padding is canonical; false (and null) for anything else.
    /// </summary>
    public static bool TryNormalize(string apiKey, out string normalized)
    {
        normalized = null!;
        if (string.IsNullOrWhiteSpace(apiKey))
        {
            return false;
        }

        var buffer = new byte[apiKey.Length];
        if (!Convert.TryFromBase64String(apiKey, buffer, out var length) || length is < 16 or > 64)
        {
            return false;
        }

        normalized = Convert.ToBase64String(buffer, 0, length);
        return true;
    }
}
