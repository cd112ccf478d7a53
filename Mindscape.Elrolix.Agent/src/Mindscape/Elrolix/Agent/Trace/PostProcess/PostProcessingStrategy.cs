/*
 * Groups what one delivery route needs: a predicate that picks the bundles it takes, filters that
 * may reject them, and the queue that accepted bundles are put on. The strategy manager tests the
 * predicate and runs the filters in list order.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;
using Mindscape.Elrolix.Agent.Trace.Filters;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess;

public class PostProcessingStrategy
{
    public PostProcessingStrategy
    (
        Func<DetailsBundle, bool> handlesFunc,
        List<IBundleFilter> filters,
        IProcessingQueue<DetailsBundle> deliveryQueue
    )
    {
        Handles = handlesFunc;
        Filters = filters;
        DeliveryQueue = deliveryQueue;
    }

    public Func<DetailsBundle, bool> Handles { get; }

    public List<IBundleFilter> Filters { get; }

    public IProcessingQueue<DetailsBundle> DeliveryQueue { get; }
}
