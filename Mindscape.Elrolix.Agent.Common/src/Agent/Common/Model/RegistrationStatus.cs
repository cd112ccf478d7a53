/*
 * Outcome of agent registration: unknown, registered, deregistered, a connection failure, or one
 * of several server error kinds.
 */
namespace Mindscape.Elrolix.Agent.Common.Model
{
    public enum RegistrationStatus
    {
        Unknown,
        Registered,
        Deregistered,
        ConnectionError,
        ServerError,
        ServerErrorNotFound,
        ServerErrorDenied,
        ServerErrorInvalidApiKey,
        ServerErrorMismatchedRegistrationHash
    }
}
