/*
 * Maps an HTTP surface onto endpoint routes for registering applications by process id, turning
 * profiling on or off for them and listing detected processes. Each change route checks the
 * management token header through the injected authorization service before it calls the
 * application management service. Every result from that service goes through one helper that
 * picks an HTTP status from the failure kind and writes the whole result as JSON. The read routes
 * build their own detection objects and do not take the token.
 */
using System.Threading.Tasks;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc;
using Microsoft.AspNetCore.Routing;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Management;
using Elrolix.Agent.Core.ProcessDetection;

namespace Elrolix.Agent.Core.Endpoints
{
    public static class RegisterApp
    {
        /// <summary>
        /// Extension on the route builder, so the host wires up all these routes with one call; the
        /// combined /apps routes and the finer /management routes share the same service and status
        /// mapping.
        /// </summary>
        public static void RegisterAppEndpoints(this IEndpointRouteBuilder endpoints)
        {
            endpoints.MapPut("/apps", (
                [FromBody] RegisterAppRequest registerAppRequest,
                [FromHeader(Name = "X-Elrolix-Management-Token")] string credential,
                [FromServices] ILocalManagementAuthorization authorization,
                [FromServices] Services.ApplicationManagement.IApplicationManagementService service) =>
            {
                // A failed check stops the request before the service is touched, so nothing is
                // registered or enabled.
                if (!authorization.IsAuthorized(credential))
                {
                    // The process id in the 403 body comes from the request body, since this route
                    // has no id in its path.
                    return AuthorizationFailure(registerAppRequest.ProcessId);
                }

                // The request's IgnoreMultiSiteAppPool value is passed as the service's
                // allowSharedApplicationPool argument.
                var result = service.Register(
                    registerAppRequest.ProcessId,
                    registerAppRequest.ApiKey,
                    registerAppRequest.IgnoreMultiSiteAppPool);

                // Registering and enabling are chained: when Register succeeds, the response
                // carries only Enable's result and Register's result is dropped. When Register
                // fails, Enable is never called and that failure is returned.
                return result.Success
                    ? ToHttpResult(service.Enable(registerAppRequest.ProcessId, registerAppRequest.RecycleAppPool))
                    : ToHttpResult(result);
            });

            endpoints.MapDelete("/apps/{processId}", (
                [FromRoute] int processId,
                [FromQuery] bool recycleAppPool,
                [FromHeader(Name = "X-Elrolix-Management-Token")] string credential,
                [FromServices] ILocalManagementAuthorization authorization,
                [FromServices] Services.ApplicationManagement.IApplicationManagementService service) =>
            {
                // Same token check as the PUT route, but the id comes from the path and
                // recycleAppPool from the query string.
                return authorization.IsAuthorized(credential)
                    ? ToHttpResult(service.Unregister(processId, recycleAppPool))
                    : AuthorizationFailure(processId);
            });

            endpoints.MapGet("/apps", () =>
            {
                // A fresh detector is created for each request rather than taken from the service
                // container.
                var processDetection = new ProcessDetection.ProcessDetection();
                var list = processDetection.ScanAllProcesses(default(int?));

                // The scan runs synchronously on the request thread and is only wrapped in a
                // completed task.
                return Task.FromResult(list);
            });

            endpoints.MapGet("/apps/{processId}", (int processId) =>
            {
                var processDetails = new ProcessDetection.ProcessDetails();
                var detail = processDetails.GetProcessDetail(processId);

                return Task.FromResult(detail);
            });

            // Register alone, unlike PUT /apps, which also enables profiling; enabling here is a
            // separate call to the profiling route.
            endpoints.MapPut("/management/apps/{processId}/registration", (
                [FromRoute] int processId,
                [FromBody] Services.ApplicationManagement.ApplicationRegistrationRequest request,
                [FromHeader(Name = "X-Elrolix-Management-Token")] string credential,
                [FromServices] ILocalManagementAuthorization authorization,
                [FromServices] Services.ApplicationManagement.IApplicationManagementService service) =>
            {
                return authorization.IsAuthorized(credential)
                    ? ToHttpResult(service.Register(processId, request.ApiKey, request.AllowSharedApplicationPool))
                    : AuthorizationFailure(processId);
            });

            endpoints.MapDelete("/management/apps/{processId}/registration", (
                [FromRoute] int processId,
                [FromQuery] bool recycle,
                [FromHeader(Name = "X-Elrolix-Management-Token")] string credential,
                [FromServices] ILocalManagementAuthorization authorization,
                [FromServices] Services.ApplicationManagement.IApplicationManagementService service) =>
            {
                return authorization.IsAuthorized(credential)
                    ? ToHttpResult(service.Unregister(processId, recycle))
                    : AuthorizationFailure(processId);
            });

            // Enables profiling for an already known process; the recycle flag comes from the body
            // here but from the query string on the DELETE route.
            endpoints.MapPut("/management/apps/{processId}/profiling", (
                [FromRoute] int processId,
                [FromBody] Services.ApplicationManagement.ApplicationProfilingRequest request,
                [FromHeader(Name = "X-Elrolix-Management-Token")] string credential,
                [FromServices] ILocalManagementAuthorization authorization,
                [FromServices] Services.ApplicationManagement.IApplicationManagementService service) =>
            {
                return authorization.IsAuthorized(credential)
                    ? ToHttpResult(service.Enable(processId, request.Recycle))
                    : AuthorizationFailure(processId);
            });

            endpoints.MapDelete("/management/apps/{processId}/profiling", (
                [FromRoute] int processId,
                [FromQuery] bool recycle,
                [FromHeader(Name = "X-Elrolix-Management-Token")] string credential,
                [FromServices] ILocalManagementAuthorization authorization,
                [FromServices] Services.ApplicationManagement.IApplicationManagementService service) =>
            {
                return authorization.IsAuthorized(credential)
                    ? ToHttpResult(service.Disable(processId, recycle))
                    : AuthorizationFailure(processId);
            });
        }

        private static IResult AuthorizationFailure(int processId)
        {
            // Builds a failure result by hand so a denied request goes through the same JSON shape
            // and status mapping as service failures; AccessDenied makes ToHttpResult pick 403.
            return ToHttpResult(new Services.ApplicationManagement.ApplicationManagementResult(
                false,
                false,
                "authorization",
                processId,
                null,
                "The local management request was not authorized.",
                Services.ApplicationManagement.ApplicationManagementFailure.AccessDenied));
        }

        private static IResult ToHttpResult(Services.ApplicationManagement.ApplicationManagementResult result)
        {
            // Picks the status from the failure kind alone, whatever the other result fields hold.
            // NotRegistered and Conflict share 409, and PartialFailure gives 207. Any kind without
            // an arm, such as OperationFailed, falls to 500.
            var statusCode = result.Failure switch
            {
                Services.ApplicationManagement.ApplicationManagementFailure.None => StatusCodes.Status200OK,
                Services.ApplicationManagement.ApplicationManagementFailure.TargetNotFound => StatusCodes.Status404NotFound,
                Services.ApplicationManagement.ApplicationManagementFailure.UnsupportedTarget => StatusCodes.Status422UnprocessableEntity,
                Services.ApplicationManagement.ApplicationManagementFailure.NotRegistered => StatusCodes.Status409Conflict,
                Services.ApplicationManagement.ApplicationManagementFailure.Conflict => StatusCodes.Status409Conflict,
                Services.ApplicationManagement.ApplicationManagementFailure.AccessDenied => StatusCodes.Status403Forbidden,
                Services.ApplicationManagement.ApplicationManagementFailure.PartialFailure => StatusCodes.Status207MultiStatus,
                Services.ApplicationManagement.ApplicationManagementFailure.InvalidInput => StatusCodes.Status400BadRequest,
                _ => StatusCodes.Status500InternalServerError
            };

            // The full result object is the body for every status, success or failure.
            return Results.Json(result, statusCode: statusCode);
        }

        /// <summary>
        /// Body shape of PUT /apps, bound from JSON; it carries the process id and the recycle flag
        /// as well, because that route has no path or query values.
        /// </summary>
        private record RegisterAppRequest(int ProcessId, string ApiKey, bool IgnoreMultiSiteAppPool, bool RecycleAppPool);
    }
}
