/*
 * Abstract base for thread-correlation transformers. It holds the fully qualified runtime class
 * names and method names that subclasses compare against MethodInfo.ClassName and MethodName. The
 * comparisons are exact string matches, so each constant must match the runtime's metadata name
 * character for character. Handles and Transform stay abstract, so each subclass decides which
 * calls it takes and what it records.
 */
using Mindscape.Elrolix.Agent.Trace.PostProcess;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation
{
    public abstract class CorrelateThreadsBase : ITraceTransformer
    {
        internal const string TaskClassName = "System.Threading.Tasks.Task";
        internal const string ThreadPoolWorkQueueClassName = "System.Threading.ThreadPoolWorkQueue";
        internal const string TimerQueueTimerClassName = "System.Threading.TimerQueueTimer";
        internal const string ThreadPoolClassName = "System.Threading.ThreadPool";
        internal const string ThreadClassName = "System.Threading.Thread";
        internal const string TimerClassName = "System.Threading.Timer";
        internal const string ExecutionContextClassName = "System.Threading.ExecutionContext";
        internal const string ThreadHelperClassName = "System.Threading.ThreadHelper";
        internal const string StandardTaskContinuationClassName = "System.Threading.Tasks.StandardTaskContinuation";
        /// <summary>
        /// The backtick-1 suffix is how the runtime names a generic type with one type parameter.
        /// It must stay for the comparison to match.
        /// </summary>
        internal const string GenericAsyncTaskMethodBuilderClassName = "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1";
        internal const string QueueUserWorkItemMethodName = "QueueUserWorkItem";
        internal const string DispatchMethodName = "Dispatch";
        internal const string ExecuteEntryMethodName = "ExecuteEntry";
        internal const string CreateCopyMethodName = "CreateCopy";
        internal const string CallCallbackMethodName = "CallCallback";
        internal const string RunInternalMethodName = "RunInternal";
        internal const string StartMethodName = "Start";
        internal const string RunMethodName = "Run";
        internal const string AddTaskContinuationMethodName = "AddTaskContinuation";
        /// <summary>
        /// ".ctor" is the metadata name of an instance constructor.
        /// </summary>
        internal const string ConstructorMethodName = ".ctor";
        internal const string TimerSetupMethodName = "TimerSetup";
        internal const string CaptureMethodName = "Capture";
        internal const string ScheduleAndStartMethodName = "ScheduleAndStart";
        internal const string ChangeMethodName = "Change";
        internal const string SetStartHelperMethodName = "SetStartHelper";
        internal const string EnqueueMethodName = "Enqueue";
        internal const string ThreadStartMethodName = "ThreadStart";
        internal const string AwaitUnsafeOnCompletedMethodName = "AwaitUnsafeOnCompleted";

        /// <summary>
        /// Decides whether Transform runs for this call.
        /// </summary>
        public abstract bool Handles(MethodPair method);

        public abstract void Transform(MethodPair method, ITransformerContext context);
    }
}
