/*
 * Stages of trace manager work, numbered explicitly zero through three.
 */
namespace Mindscape.Elrolix.Agent.Trace
{
    internal enum TraceManagerStage
    {
        CommandParsing = 0,
        BuilderResolution = 1,
        CommandApplication = 2,
        CompletedTraceDelivery = 3
    }
}
