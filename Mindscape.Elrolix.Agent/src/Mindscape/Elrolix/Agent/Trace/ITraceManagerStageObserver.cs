/*
 * Receives elapsed ticks and allocated bytes per trace manager stage and command type.
 */
namespace Mindscape.Elrolix.Agent.Trace
{
    internal interface ITraceManagerStageObserver
    {
        void Record(TraceManagerStage stage, Type commandType, long elapsedTimestampTicks, long allocatedBytes);
    }
}
