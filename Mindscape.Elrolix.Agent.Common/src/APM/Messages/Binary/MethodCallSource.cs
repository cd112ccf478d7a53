namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// Where a method call comes from: user code, a known library, the runtime, or frames the agent
/// and the profiler add themselves.
/// </summary>
public enum MethodCallSource
{
    User = 0,
    System = 1,
    Library = 2,
    Profiler = 3,
    Sampler = 4,
    Synthetic = 5,
    Hook = 6,
    ClrHost = 7,
    Console = 8,
    Thread = 9,
    Dotnet = 10,
    PHP = 11,
    Elrolix = 12,
    ElrolixInternal = 13,
    ElrolixClientLibrary = 14,
    AspNetCoreAsync = 15,
    BackgroundReplicator = 16,
    BundleMarker = 17,
    StateMachineMoveNext = 18,
    ExternalSource = 19,
    ThreadEntry = 20
}
