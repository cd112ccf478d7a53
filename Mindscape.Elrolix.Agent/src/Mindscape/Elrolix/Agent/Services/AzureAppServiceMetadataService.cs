using Mindscape.Elrolix.Agent.Services.MetaData;

namespace Mindscape.Elrolix.Agent.Services;

    /// <summary>
    /// Describes the Azure App Service instance from the environment variables the platform sets
    /// for the site; App Service has no instance metadata endpoint to ask.
    /// </summary>
    public class AzureAppServiceMetadataService
    {
        /// <summary>
        /// Read afresh on every call; a variable that is not set leaves its field null.
        /// </summary>
        public InstanceMetadata GetInfo()
        {
            return new InstanceMetadata
            {
                InstanceId = Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"),
                Name = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME"),
                PrivateIpAddress = Environment.GetEnvironmentVariable("WEBSITE_PRIVATE_IP"),
                Location = Environment.GetEnvironmentVariable("REGION_NAME"),
                ResourceGroupName = Environment.GetEnvironmentVariable("WEBSITE_RESOURCE_GROUP")
            };
        }
    }
