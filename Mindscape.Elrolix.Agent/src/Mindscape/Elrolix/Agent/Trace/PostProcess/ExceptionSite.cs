/*
 * Mutable pair of a ProfiledExceptionCall and the ITraceDetails trace it is associated with.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class ExceptionSite
{
    public ExceptionSite()
    {
    }

    public ProfiledExceptionCall Call { get; set; }
    public ITraceDetails Trace { get; set; }
}
