/*
 * Declares sending of either one detail bundle or a list of them, each returning a bool.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Transmitters
{
    public interface IBatchTransmitter
    {
        bool Send(DetailsBundle bundle);

        bool Send(List<DetailsBundle> bundles);
    }
}
