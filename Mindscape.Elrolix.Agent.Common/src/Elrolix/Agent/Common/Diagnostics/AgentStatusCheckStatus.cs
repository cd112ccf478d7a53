/*
 * State of an agent status check: checking, good, bad or warning.
 */
namespace Elrolix.Agent.Common.Diagnostics;

public enum AgentStatusCheckStatus
{
    Checking,
    Good,
    Bad,
    Warning
}
