/*
 * Correlates .NET Core trace bundles across threads. Each incoming context is filed as either
 * primary or secondary, and its entry and exit points are extracted. At correlation time, a
 * secondary context whose async state shares an id with a primary context is merged into that
 * primary before the base correlation runs. Secondary contexts that never find a match are dropped
 * by periodic cleanup once they pass their maximum tracking time.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Elrolix.Common.Primitive.DateProvider;
using Mindscape.Elrolix.APM.Messages.Binary;
using System.Linq;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class DotNetCoreThreadCorrelationStrategy : ThreadCorrelationStrategyBase
{
	/// <summary>
	/// Holds contexts from non-primary threads until a primary context with a matching async state
	/// id is found. An entry leaves this list only through such a match or by timing out in
	/// cleanup.
	/// </summary>
	private readonly List<ThreadCorrelationContext> _secondaryThreadContexts = new();

	public DotNetCoreThreadCorrelationStrategy(
        IProcessingQueue<DetailsBundle> outputQueue,
        ILogger logger,
        IDateProvider dateProvider
    ) :
        base(outputQueue, logger, dateProvider)
	{

	}

    public override bool Handles(DetailsBundle bundle)
    {
        return bundle.ProcessType == ProcessType.DotNetCore;
    }
        
    protected override bool ContainsDataForCorrelation(ThreadCorrelationContext correlationContext)
	{
		// A context with no exit points, entry points or async state captures has nothing to link
		// threads by.
		return correlationContext.ThreadExitPoints.Count > 0 ||
			   correlationContext.ThreadEntryPoints.Count > 0 ||
			   correlationContext.AsyncState.Count > 0;
	}

	protected override void SetupContextForCorrelation(ThreadCorrelationContext correlationContext)
	{
		if(correlationContext.Bundle.PrimaryTrace.IsPrimaryThread)
        {
			PrimaryThreadContexts.Add(correlationContext);
		}
		else
		{
			_secondaryThreadContexts.Add(correlationContext);
		}

		ExtractThreadExitAndEntryPoints(correlationContext);
	}

	protected override void PerformCorrelation()
	{
		// Iterates over a snapshot because matched contexts are removed from the list inside the
		// loop, and removing from a list while enumerating it would make the enumerator throw.
		var secondaryContextsCopy = _secondaryThreadContexts.ToArray();
		foreach (var secondaryThreadCorrelationContext in secondaryContextsCopy)
		{
			var successfullyCorrelated = false;
			foreach (var asyncStateCapture in secondaryThreadCorrelationContext.AsyncState)
			{
				foreach (var primaryCorrelationContext in PrimaryThreadContexts)
				{
					// The first match wins: the secondary context merges into a single primary
					// only, and both inner loops then break. A secondary with empty async state is
					// never matched here.
					if (primaryCorrelationContext.AsyncState.Any(x => x.Id == asyncStateCapture.Id))
                    {
                        secondaryThreadCorrelationContext.MergeInto(primaryCorrelationContext);
						successfullyCorrelated = true;

                        secondaryThreadCorrelationContext.Clear();

						break;
					}
				}

				if (successfullyCorrelated)
					break;
			}

			if (successfullyCorrelated)
				_secondaryThreadContexts.Remove(secondaryThreadCorrelationContext);
		}

        base.PerformCorrelation();
	}

    public override void PerformPeriodicCleanup()
	{
		base.PerformPeriodicCleanup();

		// Takes a snapshot again, since expired entries are removed while iterating.
		var secondaryContextCopy = _secondaryThreadContexts.ToArray();
		foreach (var secondaryThreadContext in secondaryContextCopy)
		{
			if (secondaryThreadContext.IsPastMaximumTrackingTime())
			{
				_secondaryThreadContexts.Remove(secondaryThreadContext);
			}
		}
    }
}
