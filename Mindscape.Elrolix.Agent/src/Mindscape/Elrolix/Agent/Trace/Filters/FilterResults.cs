/*
 * Result types that bundle filters return. The base holds Success, Reason and TerminationReason
 * with protected setters, so only subclasses assign them. The success result sets Success with a
 * given or empty reason and the failure result clears it. Only the termination result also sets
 * TerminationReason, which in the other two stays at the enum's default.
 */
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.Filters
{
    public abstract class FilterResultBase
    {
        public bool Success { get; protected set; }
        public string Reason { get; protected set; }
        public TerminationReason TerminationReason { get; protected set; }
    }

    public class FilterSuccessResult : FilterResultBase, IFilterResult
    {
        public FilterSuccessResult()
            : this(string.Empty)
        {

        }

        public FilterSuccessResult(string reason)
        {
            Success = true;
            Reason = reason;
        }
    }

    public class FilterFailureResult : FilterResultBase, IFilterResult
    {
        public FilterFailureResult(string reason)
        {
            Success = false;
            Reason = reason;
        }
    }

    public class FilterTerminationResult : FilterResultBase, IFilterResult
    {
        public FilterTerminationResult(string reason, TerminationReason terminationReason)
        {
            Success = false;
            Reason = reason;
            TerminationReason = terminationReason;
        }
    }
}
