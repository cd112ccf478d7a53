/*
 * Gathers live blacklist matches for a trace by asking each registered evaluator and merging the
 * results into one set, so a name reported by several evaluators appears once.
 */
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Services.Blacklist
{
    public class LiveBlacklistTraceAnalyzer : ILiveBlacklistTraceAnalyzer
    {
        private readonly List<ILiveBlacklistEvaluator> _evaluators = new List<ILiveBlacklistEvaluator>();

        public void AddEvaluator(ILiveBlacklistEvaluator evaluator)
        {
            // Adding an evaluator equal to one already registered does nothing, so it is never
            // asked twice per trace.
            if (!_evaluators.Contains(evaluator))
            {
                _evaluators.Add(evaluator);
            }
        }

        public IEnumerable<string> Evaluate(ITraceDetails trace)
        {
            var matches = new HashSet<string>();

            foreach (var evaluator in _evaluators)
            {
                foreach (var match in evaluator.CollectMatches(trace))
                {
                    matches.Add(match);
                }
            }

            return matches;
        }
    }
}
