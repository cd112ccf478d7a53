/*
 * Locates the profiler dll on disk for a requested bitness, debug flag and low-overhead flag. The
 * constructor fixes a list of search roots: the Azure home directory, or the Program Files folders
 * from environment variables and special folders. Each root is tried in order, and the first one
 * yielding an existing file wins. Under <root>/Elrolix/<ElrolixProfiler or Profiler>, a non-Azure
 * lookup uses only the "latest" folder. An Azure lookup picks the highest version-named folder not
 * above the agent version that contains the dll, and otherwise falls back to "Initial". The file
 * name is chosen by BuildProfilerDllFileInfo, where debug takes precedence over low-overhead mode.
 */
using System;
using System.IO;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration
{
    public class ProfilerLocator
    {
        private const string ProfilerName = "ElrolixProfiler.dll";
        private const string DebugProfilerName = "ElrolixProfilerd.dll";
        private const string LatestSymlinkFolderName = "latest";
        private const string RejitProfilerName = "ElrolixProfilerr.dll";

        /// <summary>
        /// Used only by the Azure lookup, as the upper bound on acceptable profiler folder
        /// versions.
        /// </summary>
        private readonly Version _agentVersion;
        private readonly bool _inAzure;
        private readonly string _profilerRootDirectoryName;

        /// <summary>
        /// Order matters because the first root with a match wins; the Program Files entries may
        /// resolve to the same path, which only repeats a lookup.
        /// </summary>
        private readonly string[] _defaultProfilerSearchRoots;

        public ProfilerLocator(Version agentVersion, bool inAzure = false)
        {
            _agentVersion = agentVersion;
            _inAzure = inAzure;

            _profilerRootDirectoryName = inAzure ? "Profiler" : "ElrolixProfiler";

            if (inAzure)
            {
                _defaultProfilerSearchRoots = new[]
                {
                    AzureConfigurationHelper.GetHomeDirectory()
                };
            }
            else
            {
                _defaultProfilerSearchRoots = new[]
                {
                    Environment.ExpandEnvironmentVariables("%ProgramW6432%"),
                    Environment.ExpandEnvironmentVariables("%ProgramFiles(x86)%"),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles),
                    Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86)
                };
            }
        }

        /// <summary>
        /// Runs the public constructor with inAzure false first, so lookups through this
        /// constructor always use the "latest" folder layout with the supplied roots.
        /// </summary>
        internal ProfilerLocator(string[] profilerSearchRoots, Version agentVersion)
            : this(agentVersion, false)
        {
            // Override _defaultProfilerSearchRoots with value provided by the caller
            _defaultProfilerSearchRoots = profilerSearchRoots;
        }

        /// <summary>
        /// Discovers the latest profiler x64 dll path.
        /// </summary>
        /// <param name="debug">ACCEPT PARAMETER CAN ONLY BE TRUE FOR TESTING ONLY.  Dont use in production</param>
        public string DiscoverLatestProfilerX64DllPath(bool debug = false, bool lowOverheadMode = false)
        {
            return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, _agentVersion, true, debug, lowOverheadMode);
        }

        public string DiscoverLatestProfilerX86DllPath(bool debug = false, bool lowOverheadMode = false)
        {
            return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, _agentVersion, false, debug, lowOverheadMode);
        }

        /// <summary>
        /// Returns the first non-null result across roots in array order, or null when no root has
        /// the file.
        /// </summary>
        internal string DiscoverLatestProfilerDllPath(string[] searchRoots, Version agentVersion, bool x64, bool debug, bool lowOverheadMode)
        {
            string bitness = x64 ? "x64" : "x86";

            foreach (var root in searchRoots)
            {
                var profilerDll = DiscoverProfiler(root, agentVersion, bitness, debug, lowOverheadMode);
                if (profilerDll != null)
                {
                    return profilerDll;
                }
            }

            return null;
        }

        internal string DiscoverProfiler(string root, Version agentVersion, string bitness, bool debug, bool lowOverheadMode)
        {
            // Expected layout is <root>/Elrolix/<ElrolixProfiler or Profiler>/...
            var profilerRootDirectory = new DirectoryInfo(Path.Combine(root, "Elrolix", _profilerRootDirectoryName));
            if (!profilerRootDirectory.Exists)
            {
                return null;
            }

            if (!_inAzure)
            {
                return GetFilePathForSymlinkedVersion(profilerRootDirectory.FullName, bitness, debug, lowOverheadMode);
            }

            return GetProfilerPathInAzure(profilerRootDirectory, agentVersion, debug, bitness, lowOverheadMode);
        }

        /// <summary>
        /// Example: folders "1.0", "1.2", "2.0" and "Initial" with agent version 1.5. "2.0" is
        /// skipped as too new, "1.2" is returned if its dll exists, then "1.0", then Initial's dll.
        /// Returns null if none of these exists.
        /// </summary>
        private string GetProfilerPathInAzure(DirectoryInfo profilerRootDirectory, Version agentVersion, bool debug, string bitness, bool lowOverheadMode)
        {
            // Returned when no versioned folder qualifies, but only if the dll in "Initial" exists.
            var initialProfilerDllFile = BuildProfilerDllFileInfo(Path.Combine(profilerRootDirectory.FullName, "Initial"), bitness, debug, lowOverheadMode);
            var initialProfilerDllDirectory = initialProfilerDllFile.Exists ? initialProfilerDllFile.FullName : null;

            // Version() is 0.0, so any parsed folder version above 0.0 can qualify. The running
            // maximum makes the result independent of enumeration order.
            var highestProfilerVersion = new Version();
            foreach (var profilerDirectory in profilerRootDirectory.EnumerateDirectories())
            {
                Version profilerVersion;
                // Folders whose names are not versions, such as "Initial" or "latest", are skipped
                // here.
                if (!Version.TryParse(profilerDirectory.Name, out profilerVersion))
                {
                    continue;
                }

                if (profilerVersion > highestProfilerVersion && profilerVersion <= agentVersion)
                {
                    var profilerDllFile = BuildProfilerDllFileInfo(profilerDirectory.FullName, bitness, debug, lowOverheadMode);
                    if (profilerDllFile.Exists)
                    {
                        // The maximum only advances when the dll is actually present, so a newer
                        // folder without the file cannot hide an older usable one.
                        highestProfilerVersion = profilerVersion;
                        initialProfilerDllDirectory = profilerDllFile.FullName;
                    }
                }
            }

            return initialProfilerDllDirectory;
        }

        private FileInfo BuildProfilerDllFileInfo(string directoryPath, string bitness, bool debug, bool lowOverheadMode)
        {
            // debug wins over lowOverheadMode; with neither flag set, the standard profiler name
            // is used.
            var profilerDll = debug ? DebugProfilerName : (lowOverheadMode ? RejitProfilerName : ProfilerName);

            // Resulting layout: <directoryPath>/<x64 or x86>/<dll name>.
            return new FileInfo(Path.Combine(directoryPath, bitness, profilerDll));
        }

        private string GetFilePathForSymlinkedVersion(string profilerRootDirectoryPath, string bitness, bool debug, bool lowOverheadMode)
        {
            var latestFolderPath = Path.Combine(profilerRootDirectoryPath, LatestSymlinkFolderName);
            var profilerDll = BuildProfilerDllFileInfo(latestFolderPath, bitness, debug, lowOverheadMode);

            if (profilerDll.Exists)
            {
                return profilerDll.FullName;
            }

            return null;
        }
    }
}
