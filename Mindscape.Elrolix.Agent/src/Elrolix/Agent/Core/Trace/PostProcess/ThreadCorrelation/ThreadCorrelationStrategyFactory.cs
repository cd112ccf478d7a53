/*
 * Picks a thread correlation strategy for a bundle from its process type and gives the new
 * strategy the output queue it writes to. The .NET Core and fallback strategies also receive the
 * shared logger and date provider. A new instance is built on every call, and nothing is cached
 * here.
 */
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;
using Mindscape.Elrolix.APM.Messages.Binary;
using Elrolix.Common.Primitive.DateProvider;
using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Core.Trace.PostProcess.ThreadCorrelation;

/// <summary>
/// Creates thread correlation strategies based on the bundle process type.
/// </summary>
public class ThreadCorrelationStrategyFactory : IThreadCorrelationStrategyFactory
{
    private readonly ILogger _logger;
    private readonly IDateProvider _dateProvider;
    
    public ThreadCorrelationStrategyFactory(
        ILogger logger,
        IDateProvider dateProvider)
    {
        _logger = logger;
        _dateProvider = dateProvider;
    }

    public IThreadCorrelationStrategy CreateFor(DetailsBundle bundle, IProcessingQueue<DetailsBundle> outputQueue)
    {
        // Ruby, DotNetCore and Node have dedicated strategies. Every other process type, including
        // any value not listed, gets DotNetThreadCorrelationStrategy.
        return bundle.ProcessType switch
        {
            ProcessType.Ruby => new RubyCorrelationStrategy(outputQueue),
            ProcessType.DotNetCore => new DotNetCoreThreadCorrelationStrategy(outputQueue, _logger, _dateProvider),
            ProcessType.Node => new NodeJSCorrelationStrategy(outputQueue),
            _ => new DotNetThreadCorrelationStrategy(outputQueue, _logger, _dateProvider),
        };
    }
}
