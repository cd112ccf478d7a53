namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// The runtime language of a trace. The process configuration names the .NET values
/// DotnetFramework/Dotnet while routing and the transformer providers test DotNetFramework,
/// DotNetCore and DotNet: they are the same values.
/// </summary>
public enum LanguageType
{
    Other = 0,
    DotNetFramework = 1,
    DotnetFramework = DotNetFramework,
    DotNetCore = 2,
    DotNet = DotNetCore,
    Dotnet = DotNetCore,
    Ruby = 3,
    Node = 4
}
