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

    private readonly string _token;

    public LocalManagementAuthorization(IAgentPathConfiguration pathConfiguration)
    {
        _token = LoadOrCreateToken(Path.Combine(pathConfiguration.SettingsDirectoryPath, TokenFileName));
    }

    public bool IsAuthorized(string credential)
    {
        return credential == _token;
    }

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
