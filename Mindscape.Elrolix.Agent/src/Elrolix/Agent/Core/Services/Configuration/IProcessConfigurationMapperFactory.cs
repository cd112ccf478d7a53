using System.Collections.Generic;
using Elrolix.Agent.Core.Services.Configuration;
using Elrolix.Agent.Core.Services.Configuration.LocalProcess;

namespace Elrolix.Agent.Core.Services.Configuration
{
    /// <summary>
    /// Each mapper in the returned list reports the one process type it handles through
    /// SupportedProcessType.
    /// </summary>
    public interface IProcessConfigurationMapperFactory
    {
        /// <summary>
        /// Create a read-only collection of type-aware configuration mappers, each of which
        /// is aware of the specific APM message process type it is responsible for translating
        /// into a Elrolix monitoring configuration for them.
        /// </summary>
        IReadOnlyList<ITypeAwareProcessConfigurationMapper> CreateTypeAwareConfigMappers();
    }
}
