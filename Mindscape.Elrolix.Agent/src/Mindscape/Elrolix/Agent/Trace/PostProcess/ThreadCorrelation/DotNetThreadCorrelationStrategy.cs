/*
 * Thread correlation strategy that accepts every bundle whatever its process type. It adds no
 * correlation behaviour of its own beyond the shared base logic.
 */
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Elrolix.Common.Primitive.DateProvider;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class DotNetThreadCorrelationStrategy : ThreadCorrelationStrategyBase
{
	public DotNetThreadCorrelationStrategy(
        IProcessingQueue<DetailsBundle> outputQueue,
        ILogger logger,
        IDateProvider dateProvider
    ) : base(outputQueue, logger, dateProvider)
    {

	}

    public override bool Handles(DetailsBundle bundle)
    {
        return true;
    }
}
