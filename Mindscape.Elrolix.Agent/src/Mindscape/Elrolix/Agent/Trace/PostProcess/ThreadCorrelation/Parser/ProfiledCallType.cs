/*
 * Kind of profiled call: method, query, external, exception, thread, or unknown.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser
{
    public enum ProfiledCallType
    {
        Unknown,
        Method,
        Query,
        External,
        Exception,
        Thread,
    }
}
