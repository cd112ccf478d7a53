/*
 * Marks ExecutionContext::Capture frames with the id of the captured context, or as ignored when
 * no usable id was recorded.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class ExecutionContextIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return fullName == "System.Threading.ExecutionContext::Capture";
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        try {
            // If ReturnValue is null, the ?. yields null and unboxing it to long throws
            // NullReferenceException. A value that is not a boxed long throws
            // InvalidCastException. Both are caught below and leave the frame ignored.
            frame.ExecutionContextId = (long) frame.MethodCall.ReturnValue?.GetValue(0);
            frame.Action = FrameAction.ExecutionContextIdentified;
        }
        catch (NullReferenceException)
        {
            // We captured no execution context
            frame.Action = FrameAction.Ignore;
        }
        catch (InvalidCastException)
        {
            // We captured no execution context
            frame.Action = FrameAction.Ignore;
        }
    }
}
