/*
 * Instance wrapper forwarding to the static AzureConfigurationHelper.InAzure check.
 */
namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public class InAzureHelper : IInAzureHelper
    {
        public bool InAzure()
        {
            return AzureConfigurationHelper.InAzure;
        }
    }
}
