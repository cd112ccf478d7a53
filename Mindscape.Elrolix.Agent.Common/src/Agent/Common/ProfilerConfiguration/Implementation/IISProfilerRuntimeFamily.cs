namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

/// <summary>
/// The runtime found in an IIS worker process, as far as the profiler is concerned.
/// </summary>
public enum IISProfilerRuntimeFamily
{
    Unknown,
    ClrV4Classic,
    CoreClr,
    UnsupportedRuntime
}
