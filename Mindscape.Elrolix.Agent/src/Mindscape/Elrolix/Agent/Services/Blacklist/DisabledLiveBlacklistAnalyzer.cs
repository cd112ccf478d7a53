/*
 * Used when live blacklisting is off: evaluators are ignored and every trace yields an empty set
 * of matches.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Services.Blacklist
{
    public class DisabledLiveBlacklistAnalyzer : ILiveBlacklistTraceAnalyzer
    {
        public void AddEvaluator(ILiveBlacklistEvaluator evaluator)
        {
            // This is a no-op
        }

        public IEnumerable<string> Evaluate(ITraceDetails trace)
        {
            return new string[0];
        }
    }
}
