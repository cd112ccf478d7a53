/*
 * Handles tests a call node together with its method info and full name; Action takes a parsed
 * frame.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers
{
    public interface ICallTreeActionIdentifier
    {
        bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName);

        void Action(ParsedFrame frame);
    }
}
