/*
 * Live blacklist checks: each evaluator collects matching names from a trace, and the analyzer
 * combines the evaluators registered with it to evaluate one trace.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Services.Blacklist;

public interface ILiveBlacklistEvaluator
{
    IEnumerable<string> CollectMatches(ITraceDetails trace);
}

public interface ILiveBlacklistTraceAnalyzer
{
    void AddEvaluator(ILiveBlacklistEvaluator evaluator);
    IEnumerable<string> Evaluate(ITraceDetails trace);
}
