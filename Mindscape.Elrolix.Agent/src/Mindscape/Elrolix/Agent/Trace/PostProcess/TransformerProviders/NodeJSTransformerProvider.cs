/*
 * Supplies the fixed filters and trace transformers for Node.js bundles at each processing stage:
 * operation classification, thread post-processing and thread correlation. The lists are built
 * once per provider instance, and the properties return those same instances on every access,
 * except the correlation transformers, which come back as a fresh empty array each time.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Transformers.Fillers;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.Agent.Transformers.Aggregation;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders;

public class NodeJSTransformerProvider : ITransformerProvider
{
	private readonly ILogger _logger;

	#region Filters, Groups and Transformers

	/// <summary>
	/// A single transformer group holding the duration filler and the repeated-call combiner, in
	/// that listed order.
	/// </summary>
	private readonly List<ITraceTransformer>[] _postProcessingTransformerGroups =
	[
		new List<ITraceTransformer>
		{
			new TerminatedThreadDurationFiller(),
			new CombineRepeatingMethodCalls()
		}
	];

	private readonly List<IBundleFilter> _operationClassificationFilters =
	[
		new InboundHttpRequestFilter()
	];

	private readonly List<IBundleFilter> _postProcessingFilters =
	[
		new RedundantInformationFilter(),
		new StaticResourceWebFilter(),
		new NoUserMethodsFilter(),
		new InvalidCallFilter(),
		new EmptyThreadFilter(),
		new StripQueryStringFilter(),
	];

	private readonly List<IBundleFilter> _threadCorrelationFilters =
	[
		new GhostFilter()
	];

	#endregion

	public NodeJSTransformerProvider(ILogger logger)
	{
		_logger = logger;

		// EnsureFrequencyFilter needs the logger, so it is appended here rather than in the
		// initializer. This places it last, after the six filters listed above.
		_postProcessingFilters.Add(new EnsureFrequencyFilter(_logger));
	}

	public bool Handles(DetailsBundle bundle)
	{
		return bundle.ProcessType == ProcessType.NodeJs;
	}

	#region Post Processing

	public List<ITraceTransformer>[] PostProcessingTransformers => _postProcessingTransformerGroups;

	#endregion

	#region Operation Classification

	/// <summary>
	/// Reports zero transformer groups for operation classification, while a classification filter
	/// is still supplied.
	/// </summary>
	public int OperationClassificationTransformerGroupCount => 0;

	public List<IBundleFilter> OperationClassificationFilters => _operationClassificationFilters;

	#endregion

	#region Thread Post Processing

	public List<IBundleFilter> PostProcessingFilters => _postProcessingFilters;

	#endregion

	#region Thread Correlation

	/// <summary>
	/// Thread correlation has no transformer groups, and the ghost filter is the only correlation
	/// filter supplied.
	/// </summary>
	public List<ITraceTransformer>[] ThreadCorrelationTransformers => [];

	public List<IBundleFilter> ThreadCorrelationFilters => _threadCorrelationFilters;

	#endregion
}
