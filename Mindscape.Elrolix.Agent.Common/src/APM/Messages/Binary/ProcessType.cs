namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The kind of profiled process. The names are parsed from the profiler's process-type text
/// (Enum.TryParse) and the values are persisted in the agent settings, so both stay stable.
/// Names sharing a value are the same kind of process as seen by different parts of the agent
/// (profiler text, configuration providers, transformer providers).
/// </summary>
public enum ProcessType
{
    /// <summary>The default: unmapped process-type text leaves a process here.</summary>
    Unknown = 0,

    /// <summary>.NET Framework ASP.NET in an IIS worker process.</summary>
    IISWorkerProcess = 1,
    AspNet = IISWorkerProcess,
    AspNetFramework = IISWorkerProcess,
    IIS = IISWorkerProcess,
    IISHost = IISWorkerProcess,

    /// <summary>A stand-alone .NET Framework process: console application or Windows service.</summary>
    DotNetSA = 2,
    Standalone = DotNetSA,
    Console = DotNetSA,
    Windows = DotNetSA,
    WindowsService = DotNetSA,
    ExternalHost = DotNetSA,

    /// <summary>A .NET Core / .NET 5+ process.</summary>
    DotNetCore = 3,
    AspNetCore = DotNetCore,
    AspNetCoreWorker = DotNetCore,

    DotNetOWIN = 4,
    DotNetIIS = 5,
    Ruby = 6,
    Node = 7,
    NodeJs = Node,
    BrowserExtension = 8,
    Framework = 9,
    AspNetCoreLegacyIisWorker = 10,
    AspNetCoreServer = 11,
    WinForms = 12,
    Xamarin = 13,
    WPF = 14,
    NetCoreBackgroundService = 15,
    AspNetCoreMinimalApi = 16,
    Agent = 17,
    Background = 18,
    Transaction = 19,
    Default = 20
}
