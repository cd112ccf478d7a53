/*
 * Supplies tag key-value pairs for a given process id.
 */
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace;

public interface ITagPairSource
{
    IDictionary<string, string> GetTagPairs(int processId);
}
