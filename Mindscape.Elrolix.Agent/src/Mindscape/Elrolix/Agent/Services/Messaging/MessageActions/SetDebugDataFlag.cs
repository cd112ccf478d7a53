/*
 * Enables or disables debug data flags from comma-separated action:flag pairs in the message data.
 * The reply has one line per recognised outcome, followed by the resulting flags.
 */
using System.Text;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Services.DebugDataTransmission;

namespace Mindscape.Elrolix.Agent.Services.Messaging.MessageActions;

public class SetDebugDataFlag : ActionBase
{
    private readonly IDebugDataTransmitter _transmitter;
    
    public SetDebugDataFlag(AgentMessage agentMessage, IDebugDataTransmitter transmitter, ILogger logger) : base(agentMessage, logger)
    {
        _transmitter = transmitter;
    }
    
    public override Task<bool> Execute(CancellationToken token)
    {
        var sb = new StringBuilder();
        foreach (var pair in AgentMessage.MessageData.Split(','))
        {
            var kvp = pair.Split(':');
            // Pairs without exactly one colon, such as "enable" or "enable:a:b", are skipped with
            // no output line.
            if (kvp.Length == 2)
            {
                // Enum.TryParse without ignoreCase is case-sensitive and also accepts numeric
                // text, so "3" parses even when no named flag has that value.
                if (!Enum.TryParse(kvp[1], out DebugDataFlag flag))
                {
                    sb.AppendLine($"{kvp[1]} is not a valid flag, ignoring");
                    continue;
                }

                // Any action other than enable or disable (compared case-insensitively) produces
                // no output for that pair.
                if (kvp[0].ToLowerInvariant() == "enable")
                {
                    _transmitter.EnableDebugFlag(flag);
                    sb.AppendLine($"Enabled {flag}");
                    Logger.LogInformation("Received command from the API to enable debug data flag {DebugDataFlag}", flag);
                }
                if (kvp[0].ToLowerInvariant() == "disable")
                {
                    _transmitter.DisableDebugFlag(flag);
                    sb.AppendLine($"Disabled {flag}");
                    Logger.LogInformation("Received command from the API to disable debug data flag {DebugDataFlag}", flag);
                }
            }
        }

        sb.AppendLine($"Flags are now: {_transmitter.Flags}");

        AgentMessage.Response = sb.ToString();

        return Task.FromResult(true);
    }
}
