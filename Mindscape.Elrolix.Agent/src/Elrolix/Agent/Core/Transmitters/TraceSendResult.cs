/*
 * Outcome of a trace send: delivered, payload too large, or failed.
 */
namespace Elrolix.Agent.Core.Transmitters
{
    public enum TraceSendResult
    {
        Delivered,
        PayloadTooLarge,
        Failed
    }
}
