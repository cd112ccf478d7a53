/*
 * Uses the .NET Core 3 provider's transformers unchanged and narrows only which bundles it claims.
 */
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders
{
    public class DotNet5TransformerProvider : DotNetCore3TransformerProvider, ITransformerProvider
    {
        public DotNet5TransformerProvider(IAgentSettingsStore agentSettingsStore, ILogger logger)
            : base(agentSettingsStore, logger)
        {
        }

        /// <summary>
        /// Claims only agent bundles whose primary trace is .NET running on
        /// DotNetCoreRuntimeDetails with a major version of 5 or higher; any missing link yields
        /// false.
        /// </summary>
        public override bool Handles(DetailsBundle bundle)
        {
            return bundle.ProcessType == ProcessType.Agent &&
                bundle.PrimaryTrace != null &&
                bundle.PrimaryTrace.LanguageType == LanguageType.DotNet &&
                bundle.PrimaryTrace.RuntimeDetails != null &&
                bundle.PrimaryTrace.RuntimeDetails is DotNetCoreRuntimeDetails runtimeDetails &&
                runtimeDetails.RuntimeVersion.Major >= 5;
        }
    }
}
