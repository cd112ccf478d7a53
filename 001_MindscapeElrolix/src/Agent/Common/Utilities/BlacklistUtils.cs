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

        public static DirectoryInfo GetBlacklistFolder(IAgentPathConfiguration configuration)
        {
            return new DirectoryInfo(configuration.BlacklistDirectoryPath);
        }
    }
}
