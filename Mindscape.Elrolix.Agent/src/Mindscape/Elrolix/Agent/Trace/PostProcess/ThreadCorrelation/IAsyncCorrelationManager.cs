/*
 * Gathers details bundles into correlation fragments and logical execution flows, raising events
 * when flows are created or completed and when parsing finishes or is rejected.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public interface IAsyncCorrelationManager
    {
        event EventHandler<LogicalExecutionFlow> OnFlowCreated;

        event EventHandler<LogicalExecutionFlow> OnFlowCompleted;

        event EventHandler<LogicalExecutionFlow> OnReportableFlowCompleted;

        event EventHandler<CorrelationFragment> OnParsingCompleted;

        event EventHandler<CallTreeParsingException> OnParsingRejected;

        void Add(DetailsBundle bundle);

        /// <summary>
        /// Remove is overloaded for flows and for fragments.
        /// </summary>
        void Remove(LogicalExecutionFlow flow);

        void Remove(CorrelationFragment fragment);

        void Cleanup(int processId);

        IExecutionFlowSolver Solver { get; }

        /// <summary>
        /// The snapshot methods return read-only lists, unlike the mutable List properties below.
        /// </summary>
        IReadOnlyList<LogicalExecutionFlow> GetCurrentExecutionFlowsSnapshot();

        IReadOnlyList<CorrelationFragment> GetFragmentsSnapshot();

        List<LogicalExecutionFlow> CurrentExecutionFlows { get; }

        List<CorrelationFragment> Fragments { get; }
    }
}
