/*
 * Labels what a parsed call-tree frame means for thread correlation, covering entry and exit
 * points, state machines, tasks, thread pool work, timers, callbacks, exceptions, MCP and
 * automatic request events.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation
{
    public enum FrameAction
    {
        /// <summary>
        /// Ignore is first, so it has value zero and is the default of this enum.
        /// </summary>
        Ignore,
        EntryPoint,
        ExitPoint,
        CodeExecution,
        StateMachineEntry,
        StateMachineExecutionStage,
        PushContinuation,
        PopContinuation,
        TaskWrapper,
        RunTaskWrapper,
        CompletesTask,
        ThreadEntry,
        ThreadExit,
        AwaitingTaskCompletion,
        ExecuteTaskFromThreadPool,
        EnqueueTaskToThreadPool,
        TaskContinuationScheduled,
        BlockingOnTaskCompletion,
        CallbackExecution,
        ExecutionContextIdentified,
        AsyncCallbackScheduled,
        AsyncCallbackContinuationAdded,
        MultiAwaitCallbackScheduled,
        SetTaskResult,
        StateMachineExecutedToCompletion,
        ExecuteStageFromThreadPool,
        GetAwaiter,
        GetMultiAwaiter,
        StateMachineBox,
        IOCallbackScheduled,
        IOCallbackCompleted,
        TimerDelay,
        TimerCallbackCompletesTask,
        Exception,
        AsyncContinuationContinueWith,
        CompletesConcurrentTask,
        ConcurrentTaskCallback,
        BackgroundActivity,

        // MCP specific actions
        McpRequestStarted,
        McpRequestCompleted,
        McpToolStarted,
        McpToolCompleted,

        // AspNetCore Automatic Request
        AutomaticRequestStarted,
        /// <summary>
        /// Values are implicit, so adding a member anywhere but the end shifts the number of every
        /// later member wherever values are stored as numbers.
        /// </summary>
        AutomaticRequestCompleted
    }
}
