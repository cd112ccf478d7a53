using System.IO;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public static class BlacklistUtils
    {
        /// <summary>
        /// Distinct keys that differ only in those stripped characters map to the same file.
        /// </summary>
        public static string GetBlacklistFilePath(IAgentPathConfiguration configuration, string apiKey)
        {
            return Path.Combine(configuration.BlacklistDirectoryPath, ApiKeySanitizer.Sanitize(apiKey) + ".txt");
        }

        /// <summary>
        /// True for a name GetBlacklistFilePath can give for an API key: the sanitised key (letters
        /// and digits of a Base64 key) followed by ".txt".
        /// </summary>
        public static bool IsOwnedBlacklistFileName(string fileName)
        {
            return fileName.Length > 4 && fileName.EndsWith(".txt", StringComparison.Ordinal)
                && fileName[..^4].All(char.IsAsciiLetterOrDigit);
        }

        public static DirectoryInfo GetBlacklistFolder(IAgentPathConfiguration configuration)
        {
            return new DirectoryInfo(configuration.BlacklistDirectoryPath);
        }
    }
}
