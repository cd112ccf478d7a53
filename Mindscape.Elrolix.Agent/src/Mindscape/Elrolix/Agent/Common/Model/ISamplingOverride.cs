using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.Model
{
    /// <summary>
    /// Sampling settings in effect only for certain traces
    /// </summary>
    public interface ISamplingOverride
    {
        /// <summary>
        /// True when this override applies to the trace.
        /// </summary>
        bool IsMatching(DetailsBundle trace);
        string OverrideData { get; }
    }
}
