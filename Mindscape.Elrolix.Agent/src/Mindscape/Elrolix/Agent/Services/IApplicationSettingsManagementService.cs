using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services.DebugModules;
using Mindscape.Elrolix.Agent.Services.Messaging;
using Mindscape.Elrolix.Agent.Trace;

namespace Mindscape.Elrolix.Agent.Services
{
    public interface IApplicationSettingsManagementService
    {
        /// <summary>
        /// Registers the API key has having been observed front the agent in use
        /// </summary>
        /// <param name="apiKey">The API key</param>
        void ObserveApiKey(string apiKey);

        /// <summary>
        /// Continuously fetch new information from the Management API
        /// </summary>
        /// <param name="refreshInterval"></param>
        /// <param name="token"></param>
        /// <returns></returns>
        Task RunAsync(TimeSpan refreshInterval, CancellationToken token);

        /// <summary>
        /// Fetch new settings from the API
        /// </summary>
        /// <param name="apiKey">The API key to refresh</param>
        /// <returns>If the call succeeded, and an error message if not</returns>
        Task<(bool success, string message)> UpdateApplication(string apiKey, CancellationToken token);

        /// <summary>
        /// Fetch new settings from the API for all known API keys
        /// </summary>
        /// <returns>If the call succeeded, and an error message if not</returns>
        Task<(bool success, string message)> UpdateAll(CancellationToken token);
    }
}
