/*
 * A message for one application, found by its API key, with its type, payload and response text.
 */
using Mindscape.Elrolix.Agent.Services.Messaging;

namespace Mindscape.Elrolix.Agent.Model;

public class AgentMessage
{
    public long Id { get; set; }

    public string ApplicationApiKey { get; set; }

    public MessageType MessageType {  get; set; }

    public string MessageData {  get; set; }

    public string Response {  get; set; }
}
