/*
 * Recognises runtime plumbing methods that take part in async and thread-pool work and leaves
 * their frames untouched.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;

public class IgnoredMethodIdentifier : ICallTreeActionIdentifier
{
    /// <summary>
    /// Full names in "Class::Method" form, matched exactly by the list's default ordinal equality.
    /// A name absent from this list falls through to other identifiers. A new entry must use the
    /// exact profiler spelling, including the `1 generic arity suffix.
    /// </summary>
    private static List<string> IgnoredMethodsParticipatingInAsync = new List<string>
    {
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::GetStateMachineBox",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::InitializeTaskAsPromise",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::SetExistingTaskResult",
        "System.Threading.Tasks.Task::ScheduleAndStart",
        "System.Threading.Tasks.TaskScheduler::InternalQueueTask",
        "System.Threading.Tasks.ThreadPoolTaskScheduler::QueueTask",
        "System.Threading.ThreadPool::UnsafeQueueUserWorkItemInternal",
        "System.Threading.ThreadPoolWorkQueue::Dispatch",
        "System.Threading.Thread::SetStartHelper",
        "System.Threading.Timer::TimerSetup",
        "System.Threading._IOCompletionCallback::PerformIOCompletionCallback",
        "System.Net.LazyAsyncResult::.ctor",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder::get_Task",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::get_Task",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder::Create",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::Create",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder::Start",
        "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1::Start",
        "System.Threading.Tasks.AwaitTaskContinuation::RunOrScheduleAction",
    };

    /// <summary>
    /// A linear search over the list; the node and methodInfo are not consulted.
    /// </summary>
    public bool Handles(ProfiledCallNode node, ProfiledMethodInfo methodInfo, string fullName)
    {
        return IgnoredMethodsParticipatingInAsync.Contains(fullName);
    }

    /// <summary>
    /// Apart from the null check, nothing is changed: the frame keeps whatever Action it already
    /// had.
    /// </summary>
    public void Action(ParsedFrame frame)
    {
        if (frame == null)
            throw new ArgumentNullException(nameof(frame));
    }
}
