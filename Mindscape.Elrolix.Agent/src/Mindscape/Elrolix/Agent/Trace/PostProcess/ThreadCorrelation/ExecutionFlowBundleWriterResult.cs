/*
 * Pairs a details bundle with a mapping from long keys to profiled calls, both set once in the
 * constructor and read-only after. The mapping is a plain dictionary that can be given a starting
 * capacity.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class ExecutionFlowBundleWriterResult
{
    public ExecutionFlowBundleWriterResult(DetailsBundle bundle, ExecutionFlowCallMapping mapping)
    {
        Bundle = bundle;
        Mapping = mapping;
    }

    public ExecutionFlowCallMapping Mapping { get; }
    public DetailsBundle Bundle { get; }
}

public class ExecutionFlowCallMapping : Dictionary<long, ProfiledCall>
{
    public ExecutionFlowCallMapping()
    {
    }
    public ExecutionFlowCallMapping(int capacity) : base(capacity)
    {
    }
}
