using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Fillers
{
	/// <summary>
	/// Gives zero-length calls in terminated traces a duration that runs to the end of the primary
	/// trace.
	/// </summary>
	public class TerminatedThreadDurationFiller : ITraceTransformer
	{
		public bool Handles(MethodPair method)
		{
			return method.Call.Duration == 0;
		}

		public void Transform(MethodPair method, ITransformerContext context)
		{
			if (context.Trace.TerminationReason == TerminationReason.NotTerminated)
			{
				return;
			}

			// Without a positive primary duration there is no end time to stretch to.
			if (context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Duration == 0)
			{
				return;
			}

			// This method was the last to be called before this process ended. Its duration is set to the duration
			// of the primary trace (as long as it has a positive duration).

			var endTimestamp = context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Timestamp + context.ProcessingContext.Bundle.PrimaryTrace.EntryPoint.Duration;

			// The result is not positive if the call started after the primary entry point ended, so it is kept at zero.
			var duration = endTimestamp - method.Call.Timestamp;
			if (duration > 0)
			{
				method.Call.Duration = duration;
			}
		}
	}
}
