/*
 * A sampling rule that matches certain traces and carries override data as text.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Model;

public interface ISamplingOverride
{
    bool IsMatching(DetailsBundle trace);
    string OverrideData { get; }
}
