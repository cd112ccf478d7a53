/*
 * Mutable record pairing an exception instance id, a class name and a correlation id with an
 * ITraceDetails trace; every property starts at its default.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class ExceptionDeliveryPoint
{
    public ExceptionDeliveryPoint()
    {
    }

    public ulong ExceptionInstanceId { get; set; }
    public string ClassName { get; set; }
    public string CorrelationId { get; set; }

    public ITraceDetails Trace { get; set; }
}
