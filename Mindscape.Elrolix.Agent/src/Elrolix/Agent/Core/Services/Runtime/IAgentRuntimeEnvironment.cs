/*
 * Abstracts the runtime-specific parts of agent startup: registering the agent, and creating its
 * process configuration provider and its trace tagger.
 */
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace;
using Elrolix.Common.Primitive.DateProvider;

namespace Elrolix.Agent.Core.Services.Runtime
{
    public interface IAgentRuntimeEnvironment
    {
        bool SupportsDebugService { get; }

        void RegisterAgent();

        IProcessConfigurationProvider CreateProcessConfigurationProvider();

        /// <summary>
        /// The configuration provider this needs can come from CreateProcessConfigurationProvider.
        /// </summary>
        ITraceTagger CreateTraceTagger(IDateProvider dateProvider, IProcessConfigurationProvider processConfigurationProvider);
    }
}
