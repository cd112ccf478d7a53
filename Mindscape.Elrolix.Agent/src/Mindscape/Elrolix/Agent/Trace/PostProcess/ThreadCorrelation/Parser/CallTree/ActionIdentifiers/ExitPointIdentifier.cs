/*
 * Recognises Kestrel and IIS methods that write the response status or body, and marks their
 * frames as request exit points.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class ExitPointIdentifier : ICallTreeActionIdentifier
{
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        if (fullName == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.ReasonPhrases::ToStatusBytes")
            return true;

        if (fullName == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::WriteBody")
            return true;
        
        // The state-machine form matches too, and Handles itself renames the shared method info to
        // "WriteBody". Later readers then see the same name as the plain method, and a full name
        // rebuilt from it would match the previous rule.
        if (fullName == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::WriteBody:[AsyncStateMachine]")
        {
            methodInfo.MethodName = "WriteBody";
            return true;
        }

        return false;
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Only the action is set.
        frame.Action = FrameAction.ExitPoint;
    }
}
