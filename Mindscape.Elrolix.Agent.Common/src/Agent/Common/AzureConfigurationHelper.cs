/*
 * Reads App Service environment variables to report whether the process runs in Azure, where its
 * home directory is, and how much compute the instance has. DetermineInstanceACU first looks up a
 * table keyed by SKU, compute mode and processor count, then falls back to an estimate per
 * processor, and then to a fixed value.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Common;

public static class AzureConfigurationHelper
{
    // See https://learn.microsoft.com/en-us/azure/azure-functions/functions-app-settings
    private static readonly Dictionary<string, int> InstanceACUs = new()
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
        { "PremiumV2:Dedicated:4", 840 },
    };
    
    /// <summary>
    /// Evaluated once when the type is initialised, and true only when both variables are
    /// non-empty.
    /// </summary>
    public static readonly bool InAzure = !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")) &&
                                             !string.IsNullOrEmpty(Environment.GetEnvironmentVariable("WEBSITE_INSTANCE_ID"));

    public static readonly string DefaultHomeDirectory = "D:\\home";

    public static string GetHomeDirectory()
    {
        var home = Environment.GetEnvironmentVariable("HOME");
        // An unset or empty HOME falls back to the Windows default path.
        if (string.IsNullOrEmpty(home))
        {
            home = DefaultHomeDirectory;
        }

        return home;
    }
    
    public static int DetermineInstanceACU()
    {
        var computeMode = Environment.GetEnvironmentVariable("WEBSITE_COMPUTE_MODE");
        var websiteSku = Environment.GetEnvironmentVariable("WEBSITE_SKU");
        var numberOfProcessors = Environment.GetEnvironmentVariable("NUMBER_OF_PROCESSORS");

        // For example, WEBSITE_SKU=PremiumV2, mode Dedicated and 2 processors give
        // "PremiumV2:Dedicated:2", which maps to 420. A missing variable leaves an empty segment,
        // so the lookup misses.
        var key = $"{websiteSku}:{computeMode}:{numberOfProcessors}";
        if (InstanceACUs.ContainsKey(key))
        {
            return InstanceACUs[key];
        }

        // A Dedicated instance that is not in the table is estimated at 100 per processor, so 8
        // processors give 800. A count that is not numeric falls through to the default.
        if (computeMode == "Dedicated" && int.TryParse(numberOfProcessors, out var processors))
        {
            return processors * 100;
        }

        return 200;  // default
    }
}
