/*
 * Supplies the fixed filters and trace transformers for Ruby bundles at the operation
 * classification, thread post-processing and thread correlation stages. It differs from the
 * Node.js setup by adding ReplaceEntrypointFrame to the transformer group and omitting
 * NoUserMethodsFilter. The lists are created once per instance and returned as the same objects on
 * each access.
 */
using System.Collections.Generic;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Transformers.Fillers;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.Agent.Transformers.Aggregation;
using Mindscape.Elrolix.Agent.Transformers.Ruby;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders;

public class RubyTransformerProvider : ITransformerProvider
{
	private readonly ILogger _logger;

	#region Filters, Groups and Transformers

	/// <summary>
	/// A single transformer group whose three transformers are held in this order, with entry-point
	/// frame replacement first.
	/// </summary>
	private readonly List<ITraceTransformer>[] _postProcessingTransformerGroups =
	[
		new List<ITraceTransformer>
		{
			new ReplaceEntrypointFrame(),
			new TerminatedThreadDurationFiller(),
			new CombineRepeatingMethodCalls(),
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
		new InvalidCallFilter(),
		new EmptyThreadFilter(),
		new StripQueryStringFilter(),
	];

	private readonly List<IBundleFilter> _threadCorrelationFilters =
	[
		new GhostFilter()
	];

	#endregion

	public RubyTransformerProvider(ILogger logger)
	{
		_logger = logger;

		// Appended in the constructor because it needs the logger, which leaves it last in the
		// list, after the five filters above.
		_postProcessingFilters.Add(new EnsureFrequencyFilter(_logger));
	}

	public bool Handles(DetailsBundle bundle)
	{
		return bundle.ProcessType == ProcessType.Ruby;
	}

	#region Post Processing

	public List<ITraceTransformer>[] PostProcessingTransformers => _postProcessingTransformerGroups;

	#endregion

	#region Operation Classification

	/// <summary>
	/// Zero transformer groups for operation classification; the only classification input supplied
	/// is the inbound HTTP request filter.
	/// </summary>
	public int OperationClassificationTransformerGroupCount => 0;

	public List<IBundleFilter> OperationClassificationFilters => _operationClassificationFilters;

	#endregion

	#region Thread Post Processing

	public List<IBundleFilter> PostProcessingFilters => _postProcessingFilters;

	#endregion

	#region Thread Correlation

	/// <summary>
	/// Returns a new empty array on each access, so thread correlation has no transformers for Ruby
	/// bundles.
	/// </summary>
	public List<ITraceTransformer>[] ThreadCorrelationTransformers => [];

	public List<IBundleFilter> ThreadCorrelationFilters => _threadCorrelationFilters;

	#endregion
}
