/*
 * Builds a new list of process configuration mappers on each call: the IIS and Windows mappers
 * always, and the .NET Core mapper last, only when the Azure helper reports the agent is not in
 * Azure.
 */
using Mindscape.Elrolix.Agent.Common.Configuration;

namespace Elrolix.Agent.Core.Services.Configuration.Impl; 

public class ProcessConfigurationMapperFactory : IProcessConfigurationMapperFactory
{
    private readonly IInAzureHelper _inAzureHelper;

    public ProcessConfigurationMapperFactory(IInAzureHelper helper)
    {
        _inAzureHelper = helper;
    }

    public IReadOnlyList<ITypeAwareProcessConfigurationMapper> CreateTypeAwareConfigMappers()
    {
        var processProfilers = new List<ITypeAwareProcessConfigurationMapper>();
        processProfilers.Add(new LocalIisWorkerProcessConfigurationMapper());
        processProfilers.Add(new WindowsProcessConfigurationMapper());
        if (!_inAzureHelper.InAzure())
        {
            processProfilers.Add(new IdentifierBasedDotNetCoreProcessConfigurationMapper());
        }

        return processProfilers;
    }
}
