/*
 * Regenerates one blacklist file per API key from the stored agent configurations and publishes
 * the set as a unit. WriteBlacklistFiles works in three steps. First it stages every file as a
 * temporary sibling. Then it promotes each one onto its destination, keeping a backup of any file
 * it replaces. Last it moves owned files that no configuration still needs to a stale name. If any
 * step throws, TryRollback restores stale files and backups newest-first. A lock serializes
 * publications on one instance, and the folder path and every existing file it replaces or stages
 * are checked for reparse points.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.Utilities;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Mindscape.Elrolix.Agent.Services.Blacklist
{
    public class BlacklistFileWriterService : IBlacklistFileWriter
    {
        private readonly IAgentPathConfiguration _agentPathConfiguration;
        private readonly ILogger<BlacklistFileWriterService> _logger;
        private readonly IAgentSettingsStore _agentSettingsStore;
        /// <summary>
        /// When false, LiveBlacklists entries are left out of every file and only user-defined
        /// entries are written.
        /// </summary>
        private readonly bool _enableLiveBlacklisting;
        /// <summary>
        /// Guards WriteBlacklistFiles so two publications on this instance never interleave their
        /// staging, promotion and rollback.
        /// </summary>
        private readonly object _syncLock = new object();

        public BlacklistFileWriterService(
            IAgentPathConfiguration agentPathConfiguration,
            ILogger<BlacklistFileWriterService> logger,
            IAgentSettingsStore agentSettingsStore,
            bool enableLiveBlacklisting)
        {
            _agentPathConfiguration = agentPathConfiguration;
            _logger = logger;
            _agentSettingsStore = agentSettingsStore;
            _enableLiveBlacklisting = enableLiveBlacklisting;
        }

        public bool WriteBlacklistFiles()
        {
            lock (_syncLock)
            {
                // These lists record work already done so the catch and finally blocks know what
                // to undo or clean up; committed stays false until every step has succeeded.
                var stagedFiles = new List<(string TemporaryPath, string DestinationPath)>();
                var promotedFiles = new List<PromotedFile>();
                var staleFiles = new List<(string OriginalPath, string StagedPath)>();
                var committed = false;

                try
                {
                    EnsureBlacklistFolderExists();
                    // Names of files this run produces, compared case-insensitively against
                    // directory listings so an owned file differing only in case is not treated as
                    // stale.
                    var expectedFileNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

                    // Configurations without an ApiKey produce no file; those sharing an ApiKey,
                    // compared ordinally, are merged into one file whose path comes from that key.
                    foreach (var configurations in _agentSettingsStore.GetAllConfigurations()
                        .Where(pc => !string.IsNullOrEmpty(pc.ApiKey))
                        .GroupBy(pc => pc.ApiKey, StringComparer.Ordinal))
                    {
                        var blacklistItems = new List<string>();
                        foreach (var configuration in configurations)
                        {
                            blacklistItems.AddRange(configuration.UserDefinedBlacklist);
                            if (_enableLiveBlacklisting)
                            {
                                foreach (var liveBlacklist in configuration.LiveBlacklists)
                                {
                                    if (liveBlacklist.Enabled)
                                    {
                                        // Enabled live entries get an "L-" prefix, so a
                                        // ClassMethodName of Foo.Bar is written as L-Foo.Bar;
                                        // disabled ones are skipped.
                                        blacklistItems.Add($"L-{liveBlacklist.ClassMethodName}");
                                    }
                                }
                            }
                        }

                        // Duplicates across merged configurations are dropped and entries are
                        // joined by a bare newline with none trailing, so lists A,B and B,C give
                        // "A\nB\nC"; a key with no entries yields an empty file.
                        var fileContent = string.Join("\n", blacklistItems.Distinct());
                        var blacklistFilePath = BlacklistUtils.GetBlacklistFilePath(_agentPathConfiguration, configurations.Key);
                        expectedFileNames.Add(Path.GetFileName(blacklistFilePath));
                        // Every file is staged before any is promoted, so a failure while building
                        // or writing content leaves all published files untouched.
                        stagedFiles.Add((StageFile(blacklistFilePath, fileContent), blacklistFilePath));
                    }

                    foreach (var stagedFile in stagedFiles)
                    {
                        // Promotion order is recorded so rollback can undo the files in reverse.
                        promotedFiles.Add(PromoteFile(stagedFile.TemporaryPath, stagedFile.DestinationPath));
                    }

                    // Stale owned files are moved aside only after all promotions succeed; a
                    // failure here still rolls back the promotions.
                    StageStaleOwnedFiles(expectedFileNames, staleFiles);
                    committed = true;
                }
                catch (Exception ex)
                {
                    // committed takes the rollback result, so the finally block deletes leftover
                    // backups and stale copies only when everything was moved back; if rollback
                    // failed they stay on disk as the only copies of the earlier files.
                    committed = TryRollback(staleFiles, promotedFiles);
                    _logger.LogError(ex, "Failed to persist new blacklist.");
                    return false;
                }
                finally
                {
                    // Temporary files are removed in every case; after a successful promotion they
                    // no longer exist and TryDelete does nothing.
                    foreach (var stagedFile in stagedFiles)
                    {
                        TryDelete(stagedFile.TemporaryPath);
                    }

                    if (committed)
                    {
                        foreach (var promotedFile in promotedFiles)
                        {
                            if (promotedFile.BackupPath != null)
                            {
                                TryDelete(promotedFile.BackupPath);
                            }
                        }

                        foreach (var staleFile in staleFiles)
                        {
                            TryDelete(staleFile.StagedPath);
                        }
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Writes the content as UTF-8 without a byte order mark to a hidden, uniquely named
        /// ".name.guid.tmp" file in the destination's own directory, so the later move or replace
        /// stays within one folder. CreateNew throws rather than overwrite an existing file, and
        /// WriteThrough plus Flush(true) push the bytes to disk before the path is returned.
        /// </summary>
        private static string StageFile(string destination, string fileContent)
        {
            var directory = Path.GetDirectoryName(destination)
                ?? throw new InvalidOperationException("The blacklist destination has no parent directory.");
            var temporaryPath = Path.Combine(
                directory,
                $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.tmp");
            var bytes = new UTF8Encoding(false).GetBytes(fileContent);
            using var stream = new FileStream(temporaryPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough);
            stream.Write(bytes, 0, bytes.Length);
            stream.Flush(true);
            return temporaryPath;
        }

        /// <summary>
        /// An existing destination is swapped with File.Replace, which keeps its old content at a
        /// hidden ".backup" path returned for rollback. A new destination is moved into place and
        /// gets a null backup, which tells TryRollback to delete it instead of restoring it. An
        /// existing destination that is a reparse point is refused before anything changes.
        /// </summary>
        private static PromotedFile PromoteFile(string temporaryPath, string destination)
        {
            if (File.Exists(destination))
            {
                RejectReparsePoint(destination);
                var backupPath = Path.Combine(
                    Path.GetDirectoryName(destination)!,
                    $".{Path.GetFileName(destination)}.{Guid.NewGuid():N}.backup");
                File.Replace(temporaryPath, destination, backupPath, false);
                return new PromotedFile(destination, backupPath);
            }

            File.Move(temporaryPath, destination);
            return new PromotedFile(destination, null);
        }

        private void EnsureBlacklistFolderExists()
        {
            var blacklistFolder = BlacklistUtils.GetBlacklistFolder(_agentPathConfiguration);
            // The first check allows the folder to be missing so it can be created; the second,
            // after Refresh updates the cached state, requires every component to exist.
            ValidateLocalPath(blacklistFolder.FullName, true);
            if (!blacklistFolder.Exists)
            {
                blacklistFolder.Create();
                blacklistFolder.Refresh();
            }

            ValidateLocalPath(blacklistFolder.FullName, false);
        }

        /// <summary>
        /// Moves every owned blacklist file that this run did not produce to a hidden ".stale" name
        /// and records each move, so the file leaves the folder's visible set yet can be moved back
        /// on rollback. Files not recognized as owned, and files produced this run, are left alone;
        /// a missing folder means nothing to stage.
        /// </summary>
        private void StageStaleOwnedFiles(
            ISet<string> expectedFiles,
            ICollection<(string OriginalPath, string StagedPath)> staleFiles)
        {
            var blacklistFolder = BlacklistUtils.GetBlacklistFolder(_agentPathConfiguration);
            if (!blacklistFolder.Exists)
            {
                return;
            }

            foreach (var file in blacklistFolder.GetFiles())
            {
                if (!BlacklistUtils.IsOwnedBlacklistFileName(file.Name)
                    || expectedFiles.Contains(file.Name))
                {
                    continue;
                }

                RejectReparsePoint(file.FullName);
                var stagedPath = Path.Combine(
                    blacklistFolder.FullName,
                    $".{file.Name}.{Guid.NewGuid():N}.stale");
                File.Move(file.FullName, stagedPath);
                staleFiles.Add((file.FullName, stagedPath));
            }
        }

        /// <summary>
        /// Undoes the transaction newest-first. Stale files return to their original names only if
        /// that path is still free. Then each promoted file is either deleted, since it was new, or
        /// has its backup put back by replace or by move. Any exception stops the rollback, is
        /// logged as critical and returns false, leaving later steps undone.
        /// </summary>
        private bool TryRollback(
            IEnumerable<(string OriginalPath, string StagedPath)> staleFiles,
            IEnumerable<PromotedFile> promotedFiles)
        {
            try
            {
                foreach (var staleFile in staleFiles.Reverse())
                {
                    if (File.Exists(staleFile.StagedPath) && !File.Exists(staleFile.OriginalPath))
                    {
                        File.Move(staleFile.StagedPath, staleFile.OriginalPath);
                    }
                }

                foreach (var promotedFile in promotedFiles.Reverse())
                {
                    if (promotedFile.BackupPath == null)
                    {
                        TryDelete(promotedFile.DestinationPath);
                    }
                    else if (File.Exists(promotedFile.BackupPath))
                    {
                        if (File.Exists(promotedFile.DestinationPath))
                        {
                            File.Replace(promotedFile.BackupPath, promotedFile.DestinationPath, null, false);
                        }
                        else
                        {
                            File.Move(promotedFile.BackupPath, promotedFile.DestinationPath);
                        }
                    }
                }

                return true;
            }
            catch (Exception ex)
            {
                _logger.LogCritical(ex, "Failed to roll back a blacklist publication transaction.");
                return false;
            }
        }

        /// <summary>
        /// Resolves the path and, on Windows, refuses roots that are blank, UNC-style or on a
        /// network drive. It then walks down from the root one component at a time, rejecting any
        /// existing component that is a reparse point. For C:\a\b\c with b missing it checks C:\a,
        /// then either returns (allowMissingLeaf) or throws DirectoryNotFoundException. The root
        /// itself is not checked for reparse points.
        /// </summary>
        private static void ValidateLocalPath(string path, bool allowMissingLeaf)
        {
            var fullPath = Path.GetFullPath(path);
            if (OperatingSystem.IsWindows())
            {
                var root = Path.GetPathRoot(fullPath);
                if (string.IsNullOrWhiteSpace(root)
                    || root.StartsWith("\\\\", StringComparison.Ordinal)
                    || new DriveInfo(root).DriveType == DriveType.Network)
                {
                    throw new IOException("Network paths are not permitted in the blacklist store.");
                }
            }

            var pathRoot = Path.GetPathRoot(fullPath)
                ?? throw new IOException("The blacklist store has no path root.");
            var current = pathRoot;
            foreach (var part in fullPath.Substring(pathRoot.Length).Split(
                        new[] { Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar },
                        StringSplitOptions.RemoveEmptyEntries))
            {
                current = Path.Combine(current, part);
                if (!File.Exists(current) && !Directory.Exists(current))
                {
                    if (allowMissingLeaf)
                    {
                        return;
                    }

                    throw new DirectoryNotFoundException("The blacklist store directory does not exist.");
                }

                RejectReparsePoint(current);
            }
        }

        /// <summary>
        /// Used only for cleanup inside finally and rollback, so it must never throw there; a path
        /// that is already gone is skipped.
        /// </summary>
        private static void TryDelete(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
                // Cleanup failures do not alter publication state.
            }
        }

        /// <summary>
        /// Throws when the path is a symbolic link, junction or other reparse point;
        /// File.GetAttributes itself throws if the path does not exist.
        /// </summary>
        private static void RejectReparsePoint(string path)
        {
            if (File.GetAttributes(path).HasFlag(FileAttributes.ReparsePoint))
            {
                throw new IOException("Reparse points are not permitted in the blacklist store.");
            }
        }

        /// <summary>
        /// Where a file was published and where its replaced content was kept; BackupPath is null
        /// when no earlier file existed.
        /// </summary>
        private sealed record PromotedFile(string DestinationPath, string? BackupPath);
    }
}
