using System.Diagnostics;
using Elrolix.Agent.Common.Utilities;
using Gapotchenko.FX.Diagnostics;

namespace Elrolix.Agent.Core.ProcessDetection;

/// <summary>
/// What one process's loaded modules and environment tell about it.
/// </summary>
public class ProcessDetail : App
{
    public bool IsIIS { get; set; }
    public string? AppPoolName { get; set; }
}

/// <summary>
/// Reads a process's runtime from its loaded modules (coreclr for .NET, clr.dll for .NET
/// Framework) and its IIS application pool from the APP_POOL_ID variable IIS gives each worker.
/// </summary>
public class ProcessDetails
{
    private const string IisWorkerProcessName = "w3wp";
    private const string AppPoolIdVariable = "APP_POOL_ID";
    private const string ProfilerApiKeyVariable = "PROTON_API_KEY";

    /// <summary>
    /// Null when the process is gone or its modules cannot be read (another user's process).
    /// </summary>
    public ProcessDetail? GetProcessDetail(int processId)
    {
        try
        {
            using var process = Process.GetProcessById(processId);
            return GetProcessDetail(process);
        }
        catch (ArgumentException)
        {
            return null;
        }
    }

    internal ProcessDetail? GetProcessDetail(Process process)
    {
        var detail = new ProcessDetail { Id = process.Id };
        try
        {
            detail.Name = process.ProcessName;
            foreach (ProcessModule module in process.Modules)
            {
                var fileName = module.FileName;
                if (fileName.IsDotNetCoreModule())
                {
                    detail.FrameworkType = "DotNetCore";
                    detail.DotNetVersion = DescribeCoreClr(fileName);
                }
                else if (fileName.IsDotNetFrameworkModule())
                {
                    detail.FrameworkType = "DotNetFramework";
                    detail.DotNetVersion = (".NET Framework " + FileVersionInfo.GetVersionInfo(fileName).ProductVersion).TrimEnd();
                }

                var moduleName = Path.GetFileName(fileName);
                detail.IsProfiled |= fileName.IsBeingProfiled();
                detail.IsWeb |= moduleName.StartsWith("Microsoft.AspNetCore.", StringComparison.OrdinalIgnoreCase) ||
                                moduleName.Equals("System.Web.dll", StringComparison.OrdinalIgnoreCase);
            }
        }
        catch (Exception exception) when (exception is InvalidOperationException or System.ComponentModel.Win32Exception or NotSupportedException)
        {
            return null;
        }

        var environment = ReadEnvironment(process);
        detail.IsProfiled |= environment.ContainsKey(ProfilerApiKeyVariable);
        detail.AppPoolName = environment.GetValueOrDefault(AppPoolIdVariable);
        detail.IsIIS = detail.AppPoolName != null || detail.Name.Equals(IisWorkerProcessName, StringComparison.OrdinalIgnoreCase);
        detail.IsWeb |= detail.IsIIS;
        return detail;
    }

    /// <summary>
    /// A shared-framework runtime sits in a folder named after its version
    /// (…/Microsoft.NETCore.App/8.0.11/libcoreclr.so); otherwise the file's product version is used.
    /// </summary>
    private static string DescribeCoreClr(string coreClrPath)
    {
        var folderName = Path.GetFileName(Path.GetDirectoryName(coreClrPath)) ?? string.Empty;
        var version = Version.TryParse(folderName.Split('-')[0], out _)
            ? folderName
            : FileVersionInfo.GetVersionInfo(coreClrPath).ProductVersion;
        return (".NET " + version).TrimEnd();
    }

    /// <summary>
    /// Empty when the environment cannot be read (no permission, or a platform the reader does not
    /// support).
    /// </summary>
    private static IReadOnlyDictionary<string, string> ReadEnvironment(Process process)
    {
        try
        {
            return process.ReadEnvironmentVariables();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or PlatformNotSupportedException)
        {
            return new Dictionary<string, string>();
        }
    }
}
