/*
 * Carries the outcome of one execution flow solving attempt. The base type holds the attempt id,
 * the list of flow steps and a Solved flag. Each subclass fixes that flag: the successful form
 * adds the origin fragment and the fragments used. The failed form keeps the partial flow together
 * with the unused fragments, a stack of ids, the ignored task ids and, when given, the fragments
 * already used.
 */
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public class SuccessfulExecutionFlowSolverResult : ExecutionFlowSolverResult
    {
        public CorrelationFragment Origin { get; }
        public List<CorrelationFragment> Fragments { get; }
        public SuccessfulExecutionFlowSolverResult(long attemptId, 
            CorrelationFragment origin,
            List<CorrelationFragment> fragments, List<ExecutionFlowStep> flow)
            : base(attemptId, flow, true)
        {
            Origin = origin;
            Fragments = fragments;
        }
    }

    public class FailedExecutionFlowSolverResult : ExecutionFlowSolverResult
    {
        public FailedExecutionFlowSolverResult(long attemptId,
            List<ExecutionFlowStep> partialFlow,
            List<CorrelationFragment> remaining, 
            Stack<long> stack, 
            HashSet<long> ignoredTaskIds,
            IReadOnlyList<CorrelationFragment> usedFragments = null)
            : base(attemptId, partialFlow, false)
        {
            // The lists, stack and set are stored as references, not copies, so later changes by
            // the caller show through these properties.
            UnusedFragments = remaining;
            Stack = stack;
            IgnoredTaskIds = ignoredTaskIds;
            // A null or omitted argument becomes an empty array, so readers can enumerate
            // UsedFragments without a null check.
            UsedFragments = usedFragments ?? Array.Empty<CorrelationFragment>();
        }

        public List<CorrelationFragment> UnusedFragments { get; }
        public Stack<long> Stack { get; }
        public HashSet<long> IgnoredTaskIds { get; }
        public IReadOnlyList<CorrelationFragment> UsedFragments { get; }
    }

    public class ExecutionFlowSolverResult
    {
        /// <summary>
        /// Internal, so results can only be created inside this assembly, which in practice means
        /// through the two subclasses with Solved set to true or false.
        /// </summary>
        internal ExecutionFlowSolverResult(long attemptId, List<ExecutionFlowStep> flow, 
            bool solved) 
        {
            AttemptId = attemptId;
            Flow = flow;
            Solved = solved;
        }

        public long AttemptId { get; }
        public List<ExecutionFlowStep> Flow { get; }
        public bool Solved { get; }
    }
}
