/*
 * Resets the error count to zero on calls to Lucene.Net's classic QueryParserBase.Parse and leaves
 * every other call untouched.
 */
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Elrolix.Agent.Core.Transformers.Cleaners;

public class CleanUpJunkExceptionsCount : ITraceTransformer
{
    public bool Handles(MethodPair method)
    {
        // ErrorCount is checked first, so error-free calls skip the string comparison; FullName
        // must match exactly.
        return method.Call.ErrorCount > 0 && method.MethodInfo.FullName == "Lucene.Net.QueryParsers.Classic.QueryParserBase::Parse";
    }

    public void Transform(MethodPair method, ITransformerContext context)
    {
        method.Call.ErrorCount = 0;
    }
}
