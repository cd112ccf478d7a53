/*
 * Gives each trace in the bundle a nonzero Frequency by assigning TimeUtils.GetFrequency() where
 * it is zero and leaving other values as they are; Accept always returns null, so no bundle is
 * rejected.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Utilities;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public class EnsureFrequencyFilter : IBundleFilter
    {
        private readonly ILogger _logger;

        public EnsureFrequencyFilter(ILogger logger)
        {
            _logger = logger;
        }

        #region Public Properties

        public string Name => "Ensure Frequency Assigned";
        public bool SaveDebugOutputOnFailure => false;

        #endregion

        public IFilterResult Accept(DetailsBundle bundle)
        {
            foreach (var trace in bundle.Traces)
            {
                // Zero counts as unassigned; any nonzero value is kept.
                if (trace.Frequency == 0)
                {
                    trace.Frequency = TimeUtils.GetFrequency();
                }
            }

            // Never filter anything out, we just want to guarantee that something is set
            return null;
        }
    }
}
