/*
 * Kinds of agent management message, from stats to debug flag changes.
 */
namespace Mindscape.Elrolix.Agent.Services.Messaging;

public enum MessageType
{
    Stats,
    Shutdown,
    BlacklistUpdate,
    SamplingSettingsUpdate,
    SetDebugDataFlag,
}
