namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// How work reached a thread. Thread.Start exits (Async) start a new thread, timer exits are
/// timed callbacks and Task.Run exits run a Task, so those names share a value.
/// </summary>
public enum ThreadingStyle
{
    Synchronous = 0,
    NewThread = 1,
    Async = NewThread,
    TimedCallback = 2,
    Timer = TimedCallback,
    Task = 3,
    TaskRun = Task,
    TaskContinuation = 4,
    AsyncCompletion = 5,
    ThreadPool = 6,
    AsyncContinuation = 7
}
