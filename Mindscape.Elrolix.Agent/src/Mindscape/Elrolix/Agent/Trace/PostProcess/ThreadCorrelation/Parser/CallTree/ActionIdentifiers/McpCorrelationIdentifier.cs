/*
 * Turns calls to marker methods on the McpCorrelationMarkers class into MCP request and tool start
 * or completion events. Each event carries the correlation id read from the call's "correlationId"
 * argument. A marker call without a valid id is marked as plain code execution instead.
 */
using System;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public sealed class McpCorrelationIdentifier : ICallTreeActionIdentifier
{
    /// <summary>
    /// Class and method must both match exactly; only the four names listed in IsMarkerMethod
    /// count.
    /// </summary>
    public const string MarkerClassName = "Elrolix.API.ApiService.Mcp.McpCorrelationMarkers";
    public const string CorrelationIdArgumentName = "correlationId";
    /// <summary>
    /// Ids must be exactly this many hexadecimal characters.
    /// </summary>
    private const int CorrelationIdLength = 32;

    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return methodInfo != null
            && IsMarkerMethod(methodInfo.ClassName, methodInfo.MethodName);
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // A missing or malformed id downgrades the frame to ordinary code execution, so no MCP
        // event is emitted without an id.
        if (!TryGetCorrelationId(frame.MethodCall, out var correlationId))
        {
            frame.Action = FrameAction.CodeExecution;
            return;
        }

        frame.McpCorrelationId = correlationId;
        // The same four names accepted by IsMarkerMethod map to their events; the default arm is
        // reached only if those lists diverge.
        frame.Action = frame.MethodInfo.MethodName switch
        {
            "HttpRequestStarted" => FrameAction.McpRequestStarted,
            "HttpRequestCompleted" => FrameAction.McpRequestCompleted,
            "ToolStarted" => FrameAction.McpToolStarted,
            "ToolCompleted" => FrameAction.McpToolCompleted,
            _ => FrameAction.CodeExecution,
        };
    }

    internal static bool IsMarkerMethod(string className, string methodName)
    {
        if (className != MarkerClassName)
            return false;

        return methodName == "HttpRequestStarted"
            || methodName == "HttpRequestCompleted"
            || methodName == "ToolStarted"
            || methodName == "ToolCompleted";
    }

    private static bool TryGetCorrelationId(ProfiledMethodCall methodCall, out string correlationId)
    {
        correlationId = null;
        // A null call or a call with no recorded arguments has no id.
        if (methodCall?.Arguments == null)
            return false;

        for (int i = 0; i < methodCall.Arguments.Count; i++)
        {
            var argument = methodCall.Arguments[i];
            // Only an argument with this exact name, a string type and at least one value is
            // considered; the others are skipped.
            if (argument?.Name != CorrelationIdArgumentName
                || argument.Type != VariableType.TypeString
                || argument.ValueCount == 0)
            {
                continue;
            }

            try
            {
                // The first qualifying argument decides the result; if its value is invalid, false
                // is returned without looking at later arguments.
                correlationId = argument.GetValue(0) as string;
                return IsValidCorrelationId(correlationId);
            }
            catch (InvalidCastException)
            {
                correlationId = null;
                return false;
            }
        }

        return false;
    }

    private static bool IsValidCorrelationId(string correlationId)
    {
        // Null or any length other than 32 fails; for example a 31-character string is rejected
        // before its characters are checked.
        if (correlationId == null || correlationId.Length != CorrelationIdLength)
            return false;

        for (int i = 0; i < correlationId.Length; i++)
        {
            char c = correlationId[i];
            // Upper and lower case hex are both accepted, so "0123456789abcdef0123456789ABCDEF" is
            // valid, while any character such as 'g' or '-' rejects the id.
            bool isHex = c is >= '0' and <= '9' || c is >= 'A' and <= 'F' || c is >= 'a' and <= 'f';
            if (!isHex)
                return false;
        }

        return true;
    }
}
