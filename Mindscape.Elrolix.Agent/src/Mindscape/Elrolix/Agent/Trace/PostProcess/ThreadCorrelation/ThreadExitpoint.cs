/*
 * Pairs a frame with a correlation id. Identify looks among the frame's siblings for a
 * Thread::SetStartHelper method call on the same instance and takes the id from that call's first
 * argument; otherwise it returns null.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class ThreadExitPoint
{
    public ThreadExitPoint(ParsedFrame frame, long correlationId)
    {
        Frame = frame;
        CorrelationId = correlationId;
    }

    public ParsedFrame Frame { get; }
    public long CorrelationId { get; }

    public static ThreadExitPoint? Identify(ParsedFrame? frame)
    {
        if (frame == null || frame.Parent == null)
        {
            return null;
        }

        // SingleOrDefault throws if more than one sibling matches, and the frame must itself be a
        // method call for the InstanceId comparison.
        var siblingSetStart = frame.Parent.Children.SingleOrDefault(f =>
            f.CallType == ProfiledCallType.Method &&
            f.MethodInfo!.FullName == "System.Threading.Thread::SetStartHelper" &&
            f.MethodCall!.InstanceId == frame.MethodCall!.InstanceId);

        if (siblingSetStart == null)
        {
            return null;
        }

        return new ThreadExitPoint(frame, (long)siblingSetStart.MethodCall!.Arguments[0].GetValue(0)!);
    }
}
