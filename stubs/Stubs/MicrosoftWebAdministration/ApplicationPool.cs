// Stand-in for Microsoft.Web.Administration (IIS administration, not served on NuGet): an application
// pool is an <add> element of system.applicationHost/applicationPools; attributes it lacks come from
// <applicationPoolDefaults>. Its state and worker processes are read from what the file records
// (see ServerManager.cs); Start and Recycle change that record and save the file at once, as IIS
// acts on them without CommitChanges.
using System.Xml.Linq;

namespace Microsoft.Web.Administration;

public enum ObjectState
{
    Starting,
    Started,
    Stopping,
    Stopped,
    Unknown
}

public enum WorkerProcessState
{
    Starting,
    Running,
    Stopping,
    Unknown
}

public enum ProcessModelIdentityType
{
    LocalSystem,
    LocalService,
    NetworkService,
    SpecificUser,
    ApplicationPoolIdentity
}

public class ApplicationPool : ConfigurationElement
{
    private readonly XElement? _defaults;
    private readonly ServerManager _serverManager;

    internal ApplicationPool(XElement element, XElement? defaults, ServerManager serverManager) : base(element)
    {
        _defaults = defaults;
        _serverManager = serverManager;
    }

    public string Name => (string?)GetAttributeValue("name") ?? string.Empty;

    public bool AutoStart => GetBoolean("autoStart") ?? true;

    public string ManagedRuntimeVersion => (string?)GetAttributeValue("managedRuntimeVersion") ?? "v4.0";

    /// <summary>
    /// The recorded state; with none recorded, a pool that starts automatically counts as started.
    /// </summary>
    public ObjectState State => GetEnum<ObjectState>("state") ?? (AutoStart ? ObjectState.Started : ObjectState.Stopped);

    public ApplicationPoolProcessModel ProcessModel => new(Element!, _defaults?.Element("processModel"));

    public IEnumerable<WorkerProcess> WorkerProcesses =>
        (Element!.Element("workerProcesses")?.Elements("add") ?? []).Select(worker => new WorkerProcess(worker)).ToList();

    public ObjectState Start()
    {
        SetAttributeValue("state", ObjectState.Started);
        _serverManager.CommitChanges();
        return State;
    }

    /// <summary>
    /// The recorded worker processes end; IIS starts new ones later. A pool that is not started
    /// cannot be recycled.
    /// </summary>
    public ObjectState Recycle()
    {
        if (State != ObjectState.Started)
        {
            throw new InvalidOperationException($"Application pool '{Name}' is {State} and cannot be recycled.");
        }
        Element!.Element("workerProcesses")?.Remove();
        _serverManager.CommitChanges();
        return State;
    }

    protected override string? GetDefaultAttributeValue(string attributeName) => _defaults?.Attribute(attributeName)?.Value;
}

public class ApplicationPoolProcessModel : ConfigurationElement
{
    private readonly XElement? _defaults;

    internal ApplicationPoolProcessModel(XElement pool, XElement? defaults) : base(pool, "processModel")
    {
        _defaults = defaults;
    }

    public bool LoadUserProfile
    {
        get => GetBoolean("loadUserProfile") ?? false;
        set => SetAttributeValue("loadUserProfile", value);
    }

    public ProcessModelIdentityType IdentityType => GetEnum<ProcessModelIdentityType>("identityType") ?? ProcessModelIdentityType.ApplicationPoolIdentity;

    public string UserName => (string?)GetAttributeValue("userName") ?? string.Empty;

    protected override string? GetDefaultAttributeValue(string attributeName) => _defaults?.Attribute(attributeName)?.Value;
}

public class WorkerProcess
{
    internal WorkerProcess(XElement element)
    {
        ProcessId = (int?)element.Attribute("processId") ?? 0;
        State = element.Attribute("state") is { } state ? Enum.Parse<WorkerProcessState>(state.Value, true) : WorkerProcessState.Running;
    }

    public int ProcessId { get; }

    public WorkerProcessState State { get; }
}
