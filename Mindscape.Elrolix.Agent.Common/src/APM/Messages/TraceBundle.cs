namespace Mindscape.Elrolix.APM.Messages;

/// <summary>
/// The legacy unit of transmission, queued by the trace bundle queue and sent by trace transmitters.
/// </summary>
public class TraceBundle
{
}
