/*
 * Collects the classic ASP.NET pipeline class name, method name and scope labels into one set, so
 * a single lookup can tell whether a frame name belongs to the ASP.NET request machinery.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Transformers.Base
{
    public static class AspNetMethodNames
    {
        public const string AspNetSystemFrameClassName = "System.Web.Hosting.PipelineRuntime";
        public const string AspNetSystemFrameMethodName = "ProcessRequestNotification";

        public const string AspNetScopingMethodName = "ASP.NET Request Scope";
        public const string AspNetRuntimeMethodName = "ASP.NET Runtime";
        public const string AspNetViewCompilationMethodName = "View Compilation";

        private static readonly HashSet<string> AspNetMethods =
        [
            AspNetSystemFrameClassName,
            AspNetSystemFrameMethodName,

            AspNetScopingMethodName,
            AspNetRuntimeMethodName,
            AspNetViewCompilationMethodName
        ];

        /// <summary>
        /// Exact, case-sensitive match against any of the five entries; class and method names
        /// share one set.
        /// </summary>
        public static bool IsAspNetMethodName(string methodName)
            => AspNetMethods.Contains(methodName);
    }
}
