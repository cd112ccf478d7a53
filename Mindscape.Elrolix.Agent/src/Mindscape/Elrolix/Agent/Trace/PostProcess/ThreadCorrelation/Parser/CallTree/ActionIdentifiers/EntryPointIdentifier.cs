/*
 * Decides whether a call-tree node is a request entry point and, if it is, marks its parsed frame
 * as FrameAction.EntryPoint. Both Handles overloads recognise certain Kestrel, IIS and SignalR
 * hosting methods by name. Most of them also need a specific direct child, which HasMethodChild
 * finds through IsExpectedMethod. Both fall back to a numeric FunctionId match. The public
 * overload works from a prebuilt full name, the internal one from separate class and method names.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class EntryPointIdentifier : ICallTreeActionIdentifier
{
    /// <summary>
    /// FunctionId that makes any method an entry point whatever its name; both Handles overloads
    /// end by comparing against it.
    /// </summary>
    public const int GlobalEntryPointIdentifierValue = 100;

    /// <summary>
    /// With startsWith set, only the class name is compared, as an ordinal prefix, and the method
    /// name is ignored; otherwise class and method must both be equal.
    /// </summary>
    private static bool IsExpectedMethod(ProfiledCallType callType, ProfiledMethodInfo methodInfo, string expectedClassName, string expectedMethodName, bool startsWith)
    {
        if (callType != ProfiledCallType.Method || methodInfo == null)
            return false;

        if (startsWith)
            return methodInfo.ClassName.StartsWith(expectedClassName, StringComparison.Ordinal);

        return methodInfo.ClassName == expectedClassName && methodInfo.MethodName == expectedMethodName;
    }

    private static bool HasMethodChild(ProfiledCallNode node, string fullName, bool startsWith = false)
    {
        // Splits at the first "::"; for example
        // "Microsoft.AspNetCore.Hosting.HostingApplication::ProcessRequestAsync" gives class
        // "Microsoft.AspNetCore.Hosting.HostingApplication" and method "ProcessRequestAsync".
        var separatorIndex = fullName.IndexOf("::", StringComparison.Ordinal);
        string expectedClassName;
        string expectedMethodName;
        
        if (separatorIndex >= 0)
        {
            expectedClassName = fullName.Substring(0, separatorIndex);
            expectedMethodName = fullName.Substring(separatorIndex + 2);
        }
        else
        {
            // Without a separator the whole string is the class and the method is null, so an
            // exact match then needs a child whose MethodName is also null.
            expectedClassName = fullName;
            expectedMethodName = null;
        }

        // A node with no parsed frame is searched through its raw children; otherwise the frame's
        // children up to ChildCount are used. Only direct children are checked, never deeper
        // descendants.
        if (node.Frame is null)
        {
            for (var index = 0; index < node.Children.Count; index++)
            {
                var child = node.Children[index];
                if (IsExpectedMethod(child.CallType, child.MethodInfo, expectedClassName, expectedMethodName, startsWith))
                {
                    return true;
                }
            }

            return false;
        }

        for (var index = 0; index < node.Frame.ChildCount; index++)
        {
            var child = node.Frame.Children[index];

            if (IsExpectedMethod(child.CallType, child.MethodInfo, expectedClassName, expectedMethodName, startsWith))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Rules are tried in order and the first that holds returns true. fullName must be non-empty
    /// because its first character is read, and methodInfo must be non-null for the final
    /// comparison.
    /// </summary>
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        // The first-character test skips the ordinal prefix check, and the whole block, cheaply
        // for names outside "Microsoft.".
        if (fullName[0] == 'M' && fullName.StartsWith("Microsoft.", StringComparison.Ordinal))
        {
            // Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol::ProcessRequests
            // Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol+<ProcessRequests>
            if (fullName.StartsWith("Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol+<ProcessRequests>", StringComparison.Ordinal)
                && HasMethodChild(node, "Microsoft.AspNetCore.Hosting.HostingApplication::ProcessRequestAsync"))
            {
                return true;
            }

            if (fullName == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol::ProcessRequests"
                && HasMethodChild(node, "Microsoft.AspNetCore.Hosting.HostingApplication::ProcessRequestAsync"))
            {
                return true;
            }

            // Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::HandleRequest:[AsyncStateMachine]
            if (fullName == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::HandleRequest:[AsyncStateMachine]"
                && HasMethodChild(node, "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::HandleRequest"))
            {
                return true;
            }
            
            // Second form of the IIS rule: any child whose class starts with
            // "...IISHttpContext+<HandleRequest>" matches, whatever its method name.
            if (fullName == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::HandleRequest:[AsyncStateMachine]"
                && HasMethodChild(node, "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext+<HandleRequest>", startsWith: true))
            {
                return true;
            }
            
            // Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1::ProcessRequestAsync
            if (fullName.StartsWith("Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1::", StringComparison.Ordinal)
                && fullName.Contains("ProcessRequestAsync")
                && HasMethodChild(node, "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1::ProcessRequestAsync"))
            {
                return true;
            }
            
            // SignalR hub method dispatch counts as an entry point with no child check.
            if (fullName.StartsWith("Microsoft.AspNetCore.SignalR.Internal.DefaultHubDispatcher`1::ExecuteHubMethod:", StringComparison.Ordinal))
            {
                return true;
            }
        }
        
        // Reached when no named rule matched, including every name outside "Microsoft.".
        return methodInfo.FunctionId == GlobalEntryPointIdentifierValue;
    }

    /// <summary>
    /// Applies the public overload's rules to the separate class and method names, so no full name
    /// is built. The IISHttpContextOfT`1 and SignalR rules test the class by prefix and the method
    /// by Contains or prefix. className must be non-empty.
    /// </summary>
    internal bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo)
    {
        var className = methodInfo.ClassName;
        var methodName = methodInfo.MethodName;

        if (className[0] == 'M' && className.StartsWith("Microsoft.", StringComparison.Ordinal))
        {
            if (
                className.StartsWith("Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol+<ProcessRequests>",
                    StringComparison.Ordinal)
                && HasMethodChild(node, "Microsoft.AspNetCore.Hosting.HostingApplication::ProcessRequestAsync")
            )
            {
                return true;
            }

            if (
                className == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol"
                && methodName == "ProcessRequests"
                && HasMethodChild(node, "Microsoft.AspNetCore.Hosting.HostingApplication::ProcessRequestAsync")
            )
            {
                return true;
            }

            if (
                className == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext"
                && methodName == "HandleRequest:[AsyncStateMachine]"
                && HasMethodChild(node, "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext::HandleRequest")
            )
            {
                return true;
            }

            if (
                className == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext"
                && methodName == "HandleRequest:[AsyncStateMachine]"
                && HasMethodChild(node, "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext+<HandleRequest>", startsWith: true)
            )
            {
                return true;
            }

            if (
                className.StartsWith("Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1", StringComparison.Ordinal)
                && methodName.Contains("ProcessRequestAsync")
                && HasMethodChild(node, "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1::ProcessRequestAsync")
            )
            {
                return true;
            }

            if (
                className.StartsWith("Microsoft.AspNetCore.SignalR.Internal.DefaultHubDispatcher`1", StringComparison.Ordinal)
                && methodName.StartsWith("ExecuteHubMethod:", StringComparison.Ordinal)
            )
            {
                return true;
            }
        }

        return methodInfo.FunctionId == GlobalEntryPointIdentifierValue;
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        // Only the action is set; no task or context id is read here.
        frame.Action = FrameAction.EntryPoint;
    }
}
