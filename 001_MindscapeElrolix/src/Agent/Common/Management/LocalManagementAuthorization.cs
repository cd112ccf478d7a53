using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Mindscape.Elrolix.Agent.Common.Management;

/// <summary>
/// The expected token is kept in the file "management-token" in the agent's settings folder. The
/// agent writes a random one there on its first start (readable by its owner only), so a local
/// administrator or installer reads it from that file; an existing file is kept as it is.
/// </summary>
public class LocalManagementAuthorization : ILocalManagementAuthorization
{
    public const string TokenFileName = "management-token";

    private readonly byte[] _tokenHash;

    public LocalManagementAuthorization(IAgentPathConfiguration pathConfiguration)
    {
        _tokenHash = Hash(LoadOrCreateToken(Path.Combine(pathConfiguration.SettingsDirectoryPath, TokenFileName)));
    }

    /// <summary>
    /// Both sides are hashed so the fixed-time comparison works on equal-size buffers whatever the
    /// credential's length.
    /// </summary>
    public bool IsAuthorized(string credential)
    {
        return !string.IsNullOrEmpty(credential) && CryptographicOperations.FixedTimeEquals(Hash(credential), _tokenHash);
    }

    private static byte[] Hash(string value) => SHA256.HashData(Encoding.UTF8.GetBytes(value));

    private static string LoadOrCreateToken(string tokenFilePath)
    {
        if (File.Exists(tokenFilePath))
        {
            var existingToken = File.ReadAllText(tokenFilePath).Trim();
            if (existingToken.Length > 0)
            {
                return existingToken;
            }
        }

        Directory.CreateDirectory(Path.GetDirectoryName(tokenFilePath)!);
        var token = Convert.ToHexString(RandomNumberGenerator.GetBytes(32));
        var options = new FileStreamOptions { Mode = FileMode.Create, Access = FileAccess.Write };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using (var writer = new StreamWriter(tokenFilePath, Encoding.ASCII, options))
        {
            writer.Write(token);
        }
        return token;
    }
}
