/*
 * Supplies, for bundles it handles, the transformers and filters for operation classification,
 * post-processing and thread correlation.
 */
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.TransformerProviders
{
    public interface ITransformerProvider
    {
        bool Handles(DetailsBundle bundle);

        /// <summary>
        /// An array of lists, so transformers come in groups, one list per array slot.
        /// </summary>
        List<ITraceTransformer>[] PostProcessingTransformers { get; }

        int OperationClassificationTransformerGroupCount { get; }

        List<IBundleFilter> OperationClassificationFilters { get; }

        List<IBundleFilter> PostProcessingFilters { get; }

        List<ITraceTransformer>[] ThreadCorrelationTransformers { get; }

        List<IBundleFilter> ThreadCorrelationFilters { get; }
    }
}
