/*
 * Specializes the bundle processing worker for DetailsBundle. Transformer groups and filters come
 * from the transformer provider chosen for each bundle, and the processed bundle is passed on
 * unchanged as output. A bundle of unknown process type whose primary trace has exactly one call
 * is dropped before base processing. Each context receives the shared state mediator, and that
 * bundle's mediator entry is cleared after processing so values stored under its key do not
 * outlive it.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Trace.Filters;
using Mindscape.Elrolix.Agent.Transformers;
using Microsoft.Extensions.Logging;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class PostProcessingWorker : BundleProcessingWorker<DetailsBundle>
{
    private readonly IPostProcessingStateMediator _stateMediator;

    public PostProcessingWorker(
        IProcessingQueue<DetailsBundle> inputQueue,
        IProcessingQueue<DetailsBundle> outputQueue,
        IPostProcessingStateMediator stateMediator,
        ILogger logger,
        IAgentConfiguration agentConfiguration,
        IAgentSettingsStore agentSettingsStore)
    : base(inputQueue, outputQueue, logger, agentConfiguration, agentSettingsStore)
    {
        _stateMediator = stateMediator;
    }

    protected override IEnumerable<List<ITraceTransformer>> GetTransformerGroups(DetailsBundle bundle)
    {
        return GetTransformerProvider(bundle).PostProcessingTransformers;
    }

    protected override int GetOperationClassificationTransformerGroupCount(DetailsBundle bundle)
    {
        return GetTransformerProvider(bundle).OperationClassificationTransformerGroupCount;
    }

    protected override IEnumerable<IBundleFilter> GetOperationClassificationFilters(DetailsBundle bundle)
    {
        return GetTransformerProvider(bundle).OperationClassificationFilters;
    }

    protected override IEnumerable<IBundleFilter> GetFilters(DetailsBundle bundle)
    {
        return GetTransformerProvider(bundle).PostProcessingFilters;
    }

    protected override DetailsBundle ConvertToOutputType(PostProcessingBundleContext context)
    {
        return context.Bundle;
    }

    /// <summary>
    /// A null bundle returns null. For a rejected bundle, a single method call is logged as
    /// "Class::Method", or as its function id when no method info is found. A thread call is logged
    /// with its thread id and source method. Any other call type leaves nothing after the message
    /// prefix.
    /// </summary>
    internal override PostProcessingBundleContext PostProcess(DetailsBundle bundle)
    {
        if (bundle == null)
        {
            return null;
        }

        var processType = bundle.ProcessType;
        if (processType == ProcessType.Unknown && bundle.PrimaryTrace.Calls.Count == 1)
        {
            string firstCallInfo = null;
            var firstAsAMethodCall = bundle.PrimaryTrace.Calls[0] as ProfiledMethodCall;
            if (firstAsAMethodCall != null)
            {
                var methodInfo = bundle.PrimaryTrace.FindMethodInfo(firstAsAMethodCall.FunctionId);
                firstCallInfo = methodInfo == null ? firstAsAMethodCall.FunctionId.ToString() : (methodInfo.ClassName + "::" + methodInfo.MethodName);
            }

            var firstAsAThreadCall = bundle.PrimaryTrace.Calls[0] as ProfiledThreadCall;
            if (firstAsAThreadCall != null)
            {
                firstCallInfo = $"Thread {firstAsAThreadCall.ThreadId}, source method {firstAsAThreadCall.SourceMethod}";
            }

            Logger.LogDebug("Rejecting trace due to IIS scoping requirements not being met, top level frame was: " + firstCallInfo);
            return null;
        }

        return base.PostProcess(bundle);
    }

    protected override void AfterPostProcessingBundleContextCreated(PostProcessingBundleContext context)
    {
        context.StateMediator = _stateMediator;
    }

    /// <summary>
    /// Skips null bundles; otherwise removes the mediator entry under the bundle key, which Get or
    /// Set would otherwise keep.
    /// </summary>
    protected override void AfterBundleProcessed(DetailsBundle bundle)
    {
        if (bundle == null)
        {
            return;
        }

        _stateMediator.Clear(bundle.Key);
    }

    protected override bool WriteSourceFiles => false;
}
