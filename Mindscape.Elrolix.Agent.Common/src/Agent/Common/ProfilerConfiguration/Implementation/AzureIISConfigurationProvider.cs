/*
 * Configures the profiler for IIS application pools on Azure, where pools come from an
 * applicationHost config file named by APP_POOL_CONFIG, or from a fixed default path when that
 * variable is blank. The base class is given true as its third argument, and
 * IsApplicationHostConfigSpecified returns true, so every ServerManager this class opens targets
 * that file. Pools whose names start with "~" are never loaded, and every loaded pool counts as
 * enabled. Enable reports success and Disable reports failure, and neither changes anything.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Providers;
using Microsoft.Web.Administration;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    public class AzureIISConfigurationProvider : IISConfigurationProviderBase
    {
        private readonly string _applicationHostConfigurationPath;

        public AzureIISConfigurationProvider(ILogger logger, IAgentSettingsStore agentSettingsStore,
            Version agentVersion) : base(logger, agentSettingsStore, true)
        {
            // The path is resolved once, at construction, so a later change to APP_POOL_CONFIG
            // does not affect this instance.
            _applicationHostConfigurationPath = GetApplicationHostConfiguration();
        }

        protected override bool IsApplicationHostConfigSpecified
        {
            get { return true; }
        }

        protected override bool ShouldLoadApplicationPoolConfiguration(ServerManager localServer, ApplicationPool applicationPool)
        {
            // For example, a pool named "~1Site" is skipped even when the base check accepts it.
            var isRootWebAppAppPool = (applicationPool.Name.StartsWith("~"));

            return base.ShouldLoadApplicationPoolConfiguration(localServer, applicationPool) && !isRootWebAppAppPool;
        }

        protected override bool IsEnabled(IISApplicationConfiguration appPoolConfig)
        {
            return true;
        }

        /// <summary>
        /// Read from the pool's environmentVariables in the specified applicationHost config, as on
        /// IIS 10.
        /// </summary>
        protected override string GetIISEnvironmentVariable(IISApplicationConfiguration appPoolConfig, string envVariableName)
        {
            // The using declaration disposes the ServerManager when the method returns, after the
            // attribute has been read.
            using var localServer = GetServerManager();
            var environmentVariables = IISTenConfigurationProvider.GetEnvironmentVariables(localServer, appPoolConfig.Name);

            // Gives null when the pool has no "add" element with this name.
            return (string) IISTenConfigurationProvider.FindElement(environmentVariables, "add", "name", envVariableName)?.GetAttributeValue("value");
        }

        private string GetApplicationHostConfiguration()
        {
            var value = Environment.GetEnvironmentVariable("APP_POOL_CONFIG");

            if (string.IsNullOrWhiteSpace(value))
            {
                value = @"D:\Local\Config\applicationhost.config";
            }

            return value;
        }

        protected override ServerManager GetServerManager()
        {
            return new ServerManager(_applicationHostConfigurationPath);
        }

        public override bool Enable(IProfilerConfiguration configuration)
        {
            return true;
        }

        public override bool Disable(IProfilerConfiguration configuration)
        {
            return false;
        }
    }
}
