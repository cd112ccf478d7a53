/*
 * Holds an optional reply message and counts as acknowledged only when that message has
 * non-whitespace text; a shared completed task stands for the empty case.
 */
using System.Threading.Tasks;

namespace Elrolix.Agent.Core.Receivers
{
    public sealed record Acknowledgement(string? Message = null)
    {
        public string? Message { get; init; } = Message;

        public bool IsAcknowledged => !string.IsNullOrWhiteSpace(Message);

        public static readonly Task<Acknowledgement> EmptyAcknowledgmentTask = Task.FromResult(new Acknowledgement());
    }
}
