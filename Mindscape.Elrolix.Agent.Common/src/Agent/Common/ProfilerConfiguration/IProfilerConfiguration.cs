/*
 * One profiler configuration for a process. It holds its identity and process type, and whether it
 * is enabled, suspended or modifiable. It also holds its API key, startup period, debug and
 * low-overhead modes, and sampling settings.
 */
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;

public interface IProfilerConfiguration
{
    string Identifier { get; }
    ProcessType ProcessType { get; }
    string Name { get; }
    bool IsEnabled { get; set; }
    bool IsSuspended { get; set; }
    bool CanModify { get; }
    string ApiKey { get; set; }
    int StartupPeriod { get; set; }
    bool DebugMode { get; set; }
    bool LowOverheadMode { get; set; }
    ISamplingSettings SamplingSettings { get; set; }
}
