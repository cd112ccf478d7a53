/*
 * Declares the failure kinds that management operations report, the service contract for
 * registering, unregistering, enabling and disabling by process id, and two helpers: one that
 * resolves a process id to a target and one that inspects a process's runtime against an expected
 * application pool.
 */
using Elrolix.Agent.Core.Services.Configuration;

namespace Elrolix.Agent.Core.Services.ApplicationManagement
{
    public enum ApplicationManagementFailure
    {
        None,
        TargetNotFound,
        UnsupportedTarget,
        NotRegistered,
        Conflict,
        AccessDenied,
        /// <summary>
        /// It has no case of its own in the endpoint status mapping, so it ends up as HTTP 500.
        /// </summary>
        OperationFailed,
        PartialFailure,
        InvalidInput
    }

    public interface IApplicationManagementService
    {
        ApplicationManagementResult Register(int processId, string apiKey, bool allowSharedApplicationPool);

        ApplicationManagementResult Unregister(int processId, bool recycle);

        ApplicationManagementResult Enable(int processId, bool recycle);

        ApplicationManagementResult Disable(int processId, bool recycle);
    }

    public interface IApplicationManagementTargetResolver
    {
        ApplicationManagementTarget Resolve(int processId);
    }

    public interface IApplicationRuntimeInspector
    {
        Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation.IISProfilerRuntimeFamily Inspect(
            int processId, string expectedApplicationPool);
    }
}
