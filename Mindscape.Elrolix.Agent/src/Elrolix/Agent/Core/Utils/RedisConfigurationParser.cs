/*
 * Extracts a host list and a default database from a comma-separated Redis configuration string,
 * and keeps no credential values. TryParse walks the segments that SplitSegments yields, which
 * respects quoting: segments without '=' are endpoints, and segments with '=' are options.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Elrolix.Agent.Core.Utils;

internal static class RedisConfigurationParser
{
    private static readonly HashSet<string> SensitiveOptions = new(StringComparer.OrdinalIgnoreCase)
    {
        "password",
        "user"
    };

    /// <summary>
    /// Returns true only when at least one endpoint is found, and host joins the distinct
    /// endpoints, compared ignoring case. For example, a:6379,A:6379,b,defaultDatabase=2 gives host
    /// a:6379,b and database 2. database can be set even when the result is false, and the last
    /// defaultDatabase wins.
    /// </summary>
    public static bool TryParse(string? configuration, out string? host, out string? database)
    {
        host = null;
        database = null;

        if (string.IsNullOrWhiteSpace(configuration))
        {
            return false;
        }

        var endpoints = new List<string>();

        foreach (var rawToken in SplitSegments(configuration))
        {
            var token = rawToken.Trim();
            if (token.Length == 0)
            {
                continue;
            }

            var optionIndex = token.IndexOf('=');
            if (optionIndex < 0)
            {
                // Bare tokens without '=' are endpoints
                endpoints.Add(token);
                continue;
            }

            var key = token[..optionIndex].Trim();

            if (SensitiveOptions.Contains(key))
            {
                // Skip password and user options for security
                continue;
            }

            if (key.Equals("defaultDatabase", StringComparison.OrdinalIgnoreCase))
            {
                database = token[(optionIndex + 1)..].Trim();
            }
        }

        host = string.Join(",", endpoints.Distinct(StringComparer.OrdinalIgnoreCase));

        return host.Length > 0;
    }

    /// <summary>
    /// Yields segments lazily, splitting on commas outside single or double quotes, and the quote
    /// characters stay in the segment. For example, a,password="x,y",b yields a, password="x,y" and
    /// b. An unclosed quote makes the rest of the string one final segment.
    /// </summary>
    private static IEnumerable<string> SplitSegments(string configuration)
    {
        int start = 0;
        char quote = '\0';

        for (int i = 0; i < configuration.Length; i++)
        {
            char c = configuration[i];

            // Handle quoted sections; doubled quotes inside represent a literal quote
            if (quote != '\0')
            {
                if (c == quote)
                {
                    if (i + 1 < configuration.Length && configuration[i + 1] == quote)
                    {
                        // Escaped quote (""), skip both characters
                        i++;
                    }
                    else
                    {
                        quote = '\0';
                    }
                }

                continue;
            }

            if (c == '"' || c == '\'')
            {
                quote = c;
                continue;
            }

            if (c == ',')
            {
                yield return configuration[start..i];
                start = i + 1;
            }
        }

        yield return configuration[start..];
    }
}
