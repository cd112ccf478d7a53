/*
 * Abstraction for asking whether the agent runs in Azure.
 */
namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public interface IInAzureHelper
    {
        bool InAzure();
    }
}
