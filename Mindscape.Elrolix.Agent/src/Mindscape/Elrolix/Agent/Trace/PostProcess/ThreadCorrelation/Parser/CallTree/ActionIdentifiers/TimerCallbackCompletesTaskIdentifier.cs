/*
 * Recognises TimerQueueTimer::CallCallback calls whose only child is Task::FinishContinuations,
 * marking them as a timer completing a task and recording that task's id.
 */
using System;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class TimerCallbackCompletesTaskIdentifier : ICallTreeActionIdentifier
{
    /// <summary>
    /// Uses the parsed frame's children when a frame exists, otherwise the raw call-tree children.
    /// Zero children or more than one means no match, as does a single child that is not
    /// FinishContinuations.
    /// </summary>
    private static bool HasExpectedChild(ProfiledCallNode node)
    {
        if (node.Frame != null)
        {
            if (node.Frame.ChildCount != 1)
                return false;

            if (!IsFinishContinuations(node.Frame.Children[0].MethodInfo))
                return false;
        }
        else
        {
            if (node.Children.Count != 1)
                return false;

            if (!IsFinishContinuations(node.Children[0].MethodInfo))
                return false;
        }

        return true;
    }

    /// <summary>
    /// A child with no method info never matches.
    /// </summary>
    private static bool IsFinishContinuations(ProfiledMethodInfo methodInfo)
    {
        return methodInfo != null
            && methodInfo.ClassName == "System.Threading.Tasks.Task"
            && methodInfo.MethodName == "FinishContinuations";
    }

    /// <summary>
    /// Both overloads apply the same name test and then the same child check.
    /// </summary>
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        if (fullName != "System.Threading.TimerQueueTimer::CallCallback")
            return false;

        return HasExpectedChild(node);
    }

    /// <summary>
    /// Same test with the class and method names compared separately.
    /// </summary>
    internal bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo)
    {
        if (methodInfo.ClassName != "System.Threading.TimerQueueTimer"
            || methodInfo.MethodName != "CallCallback")
        {
            return false;
        }

        return HasExpectedChild(node);
    }

    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));

        try
        {
            // The single child is FinishContinuations, called on the completed task, so its
            // instance id is the task id. When the children or the call are missing, the exception
            // is caught and the frame's action is left unchanged.
            frame.TaskInstanceId = (long) frame.Children[0].MethodCall.InstanceId;
            frame.Action = FrameAction.TimerCallbackCompletesTask;
        }
        catch (ArgumentOutOfRangeException)
        {
            // This shouldn't happen but may be due to our instrumentation error.
        }
        catch (NullReferenceException)
        {
            // This shouldn't happen but may be due to our instrumentation error.
        }
        catch (InvalidCastException)
        {
            // Not expected to happen ever
        }
    }
}
