/*
 * Request and reply shapes for registering a diagnostics upload.
 */
namespace Elrolix.Agent.Core.Diagnostics;

internal record DiagnosticsUploadRegisterRequest
{
    public string? AgentId { get; init; }
    public string? Key { get; init; }
}

internal record DiagnosticsUploadRegisterResult(string UploadUrl, long ApplicationId);
