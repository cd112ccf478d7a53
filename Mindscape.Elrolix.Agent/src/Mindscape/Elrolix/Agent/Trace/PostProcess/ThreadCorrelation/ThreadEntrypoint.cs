/*
 * Records a thread entry frame and reads its correlation id from the first element of the method
 * call's first argument.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class ThreadEntryPoint
{
    public ThreadEntryPoint(ParsedFrame frame)
    {
        Frame = frame;
        CorrelationId = (long)frame.MethodCall!.Arguments[0].GetValue(0)!;
    }

    public ParsedFrame Frame { get; }
    public long CorrelationId { get; }
}
