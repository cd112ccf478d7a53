namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The runtime a trace was recorded on.
/// </summary>
public abstract class RuntimeDetails
{
    public Version RuntimeVersion { get; init; }
}

public class DotNetCoreRuntimeDetails : RuntimeDetails
{
}

public class DotNetFrameworkRuntimeDetails : RuntimeDetails
{
}
