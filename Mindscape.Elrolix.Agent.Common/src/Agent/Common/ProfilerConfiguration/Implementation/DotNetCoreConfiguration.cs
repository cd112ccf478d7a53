/*
 * Holds one .NET Core process as a profiler configuration. The identifier also serves as the
 * display name, and profiling starts off and unsuspended with a startup period of 60. The provider
 * then overwrites ApiKey, IsEnabled, StartupPeriod, ProcessType and SamplingSettings from stored
 * settings or from the process environment.
 */
using System.Diagnostics;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class DotNetCoreConfiguration : IProfilerConfiguration
{
    public DotNetCoreConfiguration(string identifier, Process runningProcess = null)
    {
        Identifier = identifier;
        Name = identifier;
        IsEnabled = false;
        IsSuspended = false;
        StartupPeriod = 60;

        if (runningProcess != null)
        {
            ProcessId = runningProcess.Id;
            // Exited takes precedence; otherwise Responding picks Running or Suspended. This
            // status string is separate from IsSuspended, which stays false.
            Status = runningProcess.HasExited ? "Exited" : runningProcess.Responding ? "Running" : "Suspended";
        }
        else
        {
            Status = "Unknown";
        }
    }

    public string Identifier { get; }

    public string Name { get; }

    public ProcessType ProcessType { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsSuspended { get; set; }

    public bool CanModify => true;

    public string ApiKey { get; set; }

    public int StartupPeriod { get; set; }

    public bool DebugMode { get; set; }

    public bool LowOverheadMode { get; set; }

    public ISamplingSettings SamplingSettings { get; set; }

    public int ProcessId { get; set; }
    public string Status { get; set; }
}
