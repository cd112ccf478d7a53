/*
 * Works out the host environment for the agent from environment variables. It reports whether the
 * process runs in Azure, finds a home directory, and estimates a compute figure for the instance.
 * That figure comes from a fixed lookup table, with fallbacks when the table has no match.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Common;

public static class AzureConfigurationHelper
{
    /// <summary>
    /// Evaluated once, when the type is first initialised, so later changes to the environment are
    /// not seen. Both variables must be non-empty.
    /// </summary>
    public static readonly bool InAzure = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")) &&
                                           !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"));

    public static readonly string DefaultHomeDirectory = "D:\\home";

    public static string GetHomeDirectory()
    {
        var homeDirectory = Environment.GetEnvironmentVariable("HOME");
        // An unset HOME and an empty HOME both fall back to the default.
        if (string.IsNullOrEmpty(homeDirectory))
        {
            homeDirectory = DefaultHomeDirectory;
        }

        return homeDirectory;
    }

    public static int DetermineInstanceACU()
    {
        var websiteSiteMode = Environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
        var websiteSku = Environment.GetEnvironmentVariable("WEBSITE_SKU");
        var numberOfProcessors = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");

        // A missing variable becomes an empty segment. For example, only WEBSITE_SKU=Basic gives
        // "Basic::", which misses the table.
        var key = $"{websiteSku}:{websiteSiteMode}:{numberOfProcessors}";

        if (InstanceACUs.ContainsKey(key))
        {
            return InstanceACUs[key];
        }

        // Used for dedicated hosts that are not in the table. For example, "Standard:Dedicated:8"
        // gives 8 * 100 = 800.
        if (websiteSiteMode == "Dedicated" && int.TryParse(numberOfProcessors, out var processorCount))
        {
            return processorCount * 100;
        }

        // Used for shared modes that are not in the table, or when the processor count is missing
        // or not a number.
        return 200;
    }

    static readonly Dictionary<string, int> InstanceACUs = new()
    {
        { "Free:Shared:4", 100 },
        { "Shared:Shared:4", 100 },
        { "Basic:Dedicated:1", 100 },
        { "Basic:Dedicated:2", 200 },
        { "Basic:Dedicated:4", 400 },
        { "Standard:Dedicated:1", 100 },
        { "Standard:Dedicated:2", 200 },
        { "Standard:Dedicated:4", 400 },
        { "Premium:Dedicated:1", 100 },
        { "Premium:Dedicated:2", 200 },
        { "Premium:Dedicated:4", 400 },
        { "PremiumV2:Dedicated:1", 210 },
        { "PremiumV2:Dedicated:2", 420 },
        { "PremiumV2:Dedicated:4", 840 }
    };
}
