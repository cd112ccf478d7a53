using System.Diagnostics;

namespace Elrolix.Agent.Core.ProcessDetection;

/// <summary>
/// Lists the .NET processes of this machine that the agent can inspect.
/// </summary>
public class ProcessDetection
{
    /// <summary>
    /// Every process, or only the one given; processes without a .NET runtime loaded are left out.
    /// </summary>
    public List<App> ScanAllProcesses(int? processId)
    {
        var processDetails = new ProcessDetails();
        var apps = new List<App>();
        foreach (var process in processId is { } id ? GetProcess(id) : Process.GetProcesses())
        {
            using (process)
            {
                var detail = processDetails.GetProcessDetail(process);
                if (detail != null && detail.DotNetVersion.Length > 0)
                {
                    apps.Add(detail);
                }
            }
        }
        return apps;
    }

    private static Process[] GetProcess(int processId)
    {
        try
        {
            return [Process.GetProcessById(processId)];
        }
        catch (ArgumentException)
        {
            return [];
        }
    }
}
