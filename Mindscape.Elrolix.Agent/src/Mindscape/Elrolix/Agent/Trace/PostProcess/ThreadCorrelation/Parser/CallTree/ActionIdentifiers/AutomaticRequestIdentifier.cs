using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

/// <summary>
/// Recognises calls to the request and background-scope marker methods and marks them
/// as the start or end of an automatic request.
/// </summary>
public sealed class AutomaticRequestIdentifier : ICallTreeActionIdentifier
{
    /// <summary>Fully-qualified marker class name; both request markers are defined on it.</summary>
    public const string MarkerClassName = "Elrolix.Apm.StartupHook.RequestContextBridge";

    /// <summary>
    /// Fully-qualified name of the background-scope marker class.
    /// </summary>
    public const string BackgroundMarkerClassName = "Mindscape.Elrolix4Net.BackgroundScopeBridge";

    /// <summary>Method name of the marker invoked at the start of a unit of work.</summary>
    public const string RequestStartedMethodName = "ReportRequestStarted";

    /// <summary>Method name of the marker invoked at the end of a unit of work.</summary>
    public const string RequestCompletedMethodName = "ReportRequestCompleted";

    /// <summary>Method name of the background-scope marker invoked at the start of a background scope.</summary>
    public const string BackgroundStartedMethodName = "ReportScopeStarted";

    /// <summary>Method name of the background-scope marker invoked at the end of a background scope.</summary>
    public const string BackgroundCompletedMethodName = "ReportScopeCompleted";

    /// <inheritdoc/>
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName) =>
        methodInfo != null && IsMarkerMethod(methodInfo.ClassName, methodInfo.MethodName);

    /// <inheritdoc/>
    public void Action(ParsedFrame frame)
    {
        // Handles accepts only the marker class-method pairs, so MethodInfo is expected to be
        // present here.
        if (frame == null) throw new ArgumentNullException(nameof(frame));

        // Both the request markers and the background-scope markers map to the same start and end
        // actions. Any other method name falls back to CodeExecution.
        frame.Action = frame.MethodInfo.MethodName switch
        {
            RequestStartedMethodName => FrameAction.AutomaticRequestStarted,
            RequestCompletedMethodName => FrameAction.AutomaticRequestCompleted,
            BackgroundStartedMethodName => FrameAction.AutomaticRequestStarted,
            BackgroundCompletedMethodName => FrameAction.AutomaticRequestCompleted,
            _ => FrameAction.CodeExecution
        };
    }

    /// <summary>
    /// True when the class/method pair names a marker method in either bridge class:
    /// the request markers on <see cref="MarkerClassName"/>, or the background markers on
    /// <see cref="BackgroundMarkerClassName"/>.
    /// </summary>
    internal static bool IsMarkerMethod(string className, string methodName) =>
        (className == MarkerClassName
            && (methodName == RequestStartedMethodName || methodName == RequestCompletedMethodName))
        || IsBackgroundMarkerMethod(className, methodName);

    /// <summary>
    /// True when the class/method pair names a background-scope marker method, which are
    /// defined on <see cref="BackgroundMarkerClassName"/>.
    /// </summary>
    internal static bool IsBackgroundMarkerMethod(string className, string methodName) =>
        className == BackgroundMarkerClassName
            && (methodName == BackgroundStartedMethodName || methodName == BackgroundCompletedMethodName);
}
