namespace Mindscape.Elrolix.Agent.Common.Management;

/// <summary>
/// Decides whether a local management request may change application profiling; the credential is
/// the request's X-Elrolix-Management-Token header, null when it is missing.
/// </summary>
public interface ILocalManagementAuthorization
{
    bool IsAuthorized(string credential);
}
