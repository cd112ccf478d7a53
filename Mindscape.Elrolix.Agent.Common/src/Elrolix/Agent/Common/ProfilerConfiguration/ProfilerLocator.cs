/*
 * Locates the profiler DLL for a given bitness and build flavour by trying each search root in
 * order and returning the first existing file, or null. On Azure the root is the HOME directory,
 * and the file must sit under a version subdirectory whose three-part version equals this
 * assembly's version or a test version. Elsewhere the root is /opt/Elrolix, and a version
 * directory is tried before a "latest" directory. The DLL name depends on the debug and
 * low-overhead flags, and the file always lives in a bitness subfolder.
 */
using Mindscape.Elrolix.Agent.Common;

namespace Elrolix.Agent.Common.ProfilerConfiguration;

public class ProfilerLocator
{
    private readonly bool _inAzure;
    /// <summary>
    /// The roots are tried in order. The internal constructor replaces them.
    /// </summary>
    private readonly string[] _defaultProfilerSearchRoots;
    
    // Normal Profiler Names
    private const string ProfilerName = "ElrolixProfiler.dll";
    private const string DebugProfilerName = "ElrolixProfilerd.dll";
    
    // Load-Time Rejit Profiler Names
    private const string RejitProfilerName = "ElrolixProfilerr.dll";
    private const string LatestSymlinkFolderName = "latest";

    /// <summary>
    /// When set, this version is used instead of the assembly version for matching in Azure.
    /// </summary>
    private readonly Version? _testVersion;

    public ProfilerLocator(bool inAzure = false)
    {
        _inAzure = inAzure;
        if (inAzure)
        {
            _defaultProfilerSearchRoots = new[] { AzureConfigurationHelper.GetHomeDirectory() };
        }
        else
        {
            _defaultProfilerSearchRoots = new[] { "/opt/Elrolix" };
        }
    }

    /// <summary>
    /// Chains to the public constructor first, so these roots overwrite the defaults it picked.
    /// </summary>
    internal ProfilerLocator(string[] profilerSearchRoots, Version version, bool inAzure = false) : this(inAzure)
    {
        _defaultProfilerSearchRoots = profilerSearchRoots;
        _testVersion = version;
    }

    public string? DiscoverLatestProfilerX64DllPath(bool debug = false, bool lowOverheadMode = false)
    {
        // agentVersion is passed as null, so outside Azure only the "latest" directory is checked.
        return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, null, true, debug, lowOverheadMode);
    }

    public string? DiscoverLatestProfilerX86DllPath(bool debug = false, bool lowOverheadMode = false)
    {
        return DiscoverLatestProfilerDllPath(_defaultProfilerSearchRoots, null, false, debug, lowOverheadMode);
    }

    private string? DiscoverLatestProfilerDllPath(IEnumerable<string> searchRoots, Version? agentVersion, bool x64, bool debug, bool lowOverheadMode)
    {
        var bitness = x64 ? "x64" : "x86";
        foreach (var root in searchRoots)
        {
            var discovered = DiscoverProfiler(root, agentVersion, bitness, debug, lowOverheadMode);
            if (discovered != null)
            {
                return discovered;
            }
        }

        return null;
    }

    internal string? DiscoverProfiler(string root, Version? agentVersion, string bitness, bool debug, bool lowOverheadMode)
    {
        // The folder name depends on the host: <root>/Elrolix/Profiler on Azure,
        // <root>/Elrolix/ElrolixProfiler elsewhere.
        var profilerFolder = _inAzure ? "Profiler" : "ElrolixProfiler";
        // For example, root D:\home on Azure gives D:\home\Elrolix\Profiler, while root
        // /opt/Elrolix elsewhere gives /opt/Elrolix/Elrolix/ElrolixProfiler.
        var profilerRootDirectory = new DirectoryInfo(Path.Combine(root, "Elrolix", profilerFolder));

        if (!profilerRootDirectory.Exists)
        {
            return null;
        }

        if (_inAzure)
        {
            return GetProfilerPathInAzure(profilerRootDirectory, debug, bitness, lowOverheadMode);
        }

        return GetFilePathForSymlinkedVersion(profilerRootDirectory.FullName, agentVersion, bitness, debug, lowOverheadMode);
    }

    private string? GetProfilerPathInAzure(DirectoryInfo profilerRootDirectory, bool debug, string bitness, bool lowOverheadMode)
    {
        var profilerVersion = (_testVersion ?? GetType().Assembly.GetName().Version)!.ToString(3);
        var versionSubDirectories = profilerRootDirectory.EnumerateDirectories();

        foreach (var versionSubDirectory in versionSubDirectories)
        {
            // Directory names that do not parse as versions are skipped. If several match, the
            // first one enumerated that holds the file wins.
            if (Version.TryParse(versionSubDirectory.Name, out var v) && v.ToString(3) == profilerVersion)
            {
                var profilerFile = BuildProfilerDllFileInfo(versionSubDirectory.FullName, bitness, debug, lowOverheadMode);
                if (profilerFile.Exists)
                {
                    return profilerFile.FullName;
                }
            }
        }

        return null;
    }
    
    /*This method constructs a FileInfo object representing the path to the appropriate profiler DLL file.*/
    private FileInfo BuildProfilerDllFileInfo(string directoryPath, string bitness, bool debug, bool lowOverheadMode)
    {
        // Debug takes precedence over low-overhead mode. With both flags false the normal name is
        // used.
        string profilerDllName = debug ? DebugProfilerName : lowOverheadMode ? RejitProfilerName : ProfilerName;
        return new FileInfo(Path.Combine(directoryPath, bitness, profilerDllName));
    }

    /*Attempts to locate and return the file path for a symlinked version of the profiler DLL.*/
    private string? GetFilePathForSymlinkedVersion(string profilerRootDirectoryPath, Version? agentVersion, string bitness, bool debug, bool lowOverheadMode)
    {
        // If provided build path with version directory
        if (agentVersion != null)
        {
            var versionDirectory = Path.Combine(profilerRootDirectoryPath, agentVersion.ToString());
            var profilerFile = BuildProfilerDllFileInfo(versionDirectory, bitness, debug, lowOverheadMode);

            if (profilerFile.Exists)
            {
                return profilerFile.FullName;
            }
        }

        // Use symlinked latest location
        var latestDirectory = Path.Combine(profilerRootDirectoryPath, LatestSymlinkFolderName);
        // Reached when no version was given or the versioned file is missing.
        var latestFile = BuildProfilerDllFileInfo(latestDirectory, bitness, debug, lowOverheadMode);

        if (latestFile.Exists)
        {
            return latestFile.FullName;
        }

        return null;
    }
}
