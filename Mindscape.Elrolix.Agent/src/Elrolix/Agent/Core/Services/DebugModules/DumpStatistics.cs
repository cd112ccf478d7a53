/*
 * Debug module that answers the /stats path by refreshing the shared agent statistics and
 * returning them as indented JSON.
 */
using System;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Services.DebugModules;
using Newtonsoft.Json;
using Elrolix.Agent.Core.Statistics;

namespace Elrolix.Agent.Core.Services.DebugModules
{
    public class DumpStatistics : IDebugModule
    {
        private readonly AgentStatistics _statistics;

        public DumpStatistics(AgentStatistics statistics)
        {
            _statistics = statistics;
        }

        public bool Handles(Uri uri)
        {
            // Only the path is compared, case-insensitively, so the query string plays no part:
            // /STATS?x=1 matches.
            return uri.AbsolutePath.ToLowerInvariant() == "/stats";
        }

        public string Handle(Uri uri, DebugContext context)
        {
            // Refresh runs on every request, before serialization.
            _statistics.Refresh();
            return JsonConvert.SerializeObject(_statistics, Formatting.Indented);
        }
    }
}
