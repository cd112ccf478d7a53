/*
 * Declares a startable transmission manager with integer counters for processed, failed,
 * invalid-key, invalid-endpoint and rate-limited outcomes.
 */
namespace Mindscape.Elrolix.Agent.Transmitters
{
    public interface ITransmissionManager
    {
        void Start();

        int Processed { get; }
        int Failed { get; }
        int InvalidApiKey { get; }
        int InvalidEndpoint { get; }
        int RateLimited { get; }
    }
}
