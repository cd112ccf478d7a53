/*
 * Splits one thread's stream of begin-call events into separate traces for .NET Core. As methods
 * are registered, MethodAdded sorts the function ids of known thread-pool entry points and
 * task-scheduler iterator methods into two sets. Apply checks each begin call against these sets
 * before passing it to the base builder. A call to an entry point, or an iterator call that
 * arrives after a two-call trace rooted at ThreadHelper.ThreadStart, completes the current trace
 * and starts a fresh one. A method must pass through MethodAdded before its calls can trigger a
 * split.
 */
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace
{
    /// <summary>
    /// The implementation for the single-threaded trace builder
    /// </summary>
    /// <typeparam name="T"></typeparam>
    public class DotNetCoreTraceBuilder<T> : SingleThreadedTraceBuilder<T> where T : TraceDetails
    {
        /// <summary>
        /// Compared against Methods[0] of the current trace to recognise a trace that began at a
        /// thread start.
        /// </summary>
        private const string ThreadStartClassName = "System.Threading.ThreadHelper";
        private const string ThreadStartMethodName = "ThreadStart";

        /// <summary>
        /// A begin call to any function matched here closes a non-empty current trace, so pooled
        /// work is not merged into earlier work on the same thread.
        /// </summary>
        private static readonly (string ClassName, string MethodName)[] ThreadPoolEntryPointFunctions =
        {
            ("System.Threading._IOCompletionCallback", "PerformIOCompletionCallback"),
            ("System.Threading.ThreadPoolWorkQueue", "Dispatch")
        };

        /// <summary>
        /// Names use the runtime's form for generic arity (backtick) and nested types (plus), and
        /// must match the profiler's names exactly, since comparison is ordinal.
        /// </summary>
        private static readonly (string ClassName, string MethodName)[] TaskSchedulerIteratorFunctions =
        {
            ("System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1+AsyncStateMachineBox`1", "MoveNext"),
            ("System.Threading.Tasks.Task", "ContinueWithCore"),
            ("System.Threading.Tasks.ContinuationTaskFromTask", ".ctor"),
            ("Pipelines.Sockets.Unofficial.SocketConnection", "await DoReceiveAsync"),
            ("Pipelines.Sockets.Unofficial.SocketConnection", "DoReceiveAsync:[AsyncStateMachine]"),
            ("Pipelines.Sockets.Unofficial.SocketConnection", "await DoSendAsync"),
            ("Pipelines.Sockets.Unofficial.SocketConnection", "DoSendAsync:[AsyncStateMachine]")
        };

        /// <summary>
        /// Filled only by MethodAdded; because of the else-if there, a method matching both tables
        /// lands only in this set.
        /// </summary>
        private readonly HashSet<long> _entryPointFunctionIds = new HashSet<long>();
        private readonly HashSet<long> _taskSchedulerIteratorFunctionIds = new HashSet<long>();

        /// <summary>
        /// Create an instance of the trace builder
        /// </summary>
        public DotNetCoreTraceBuilder(IProcessConfigurationProvider configurationProvider, long uniqueTraceKey, int processId, int threadId)
            : base(configurationProvider, uniqueTraceKey, processId, threadId)
        {
        }

        /// <summary>
        /// A callback to assign well-known method types to method info objects
        /// </summary>
        protected override void MethodAdded(ProfiledMethodInfo methodInfo)
        {
            if (methodInfo == null)
            {
                return;
            }

            if (IsKnownFunction(methodInfo, ThreadPoolEntryPointFunctions))
            {
                _entryPointFunctionIds.Add(methodInfo.FunctionId);
            }
            else if (IsKnownFunction(methodInfo, TaskSchedulerIteratorFunctions))
            {
                _taskSchedulerIteratorFunctionIds.Add(methodInfo.FunctionId);
            }
        }

        /// <summary>
        /// Linear scan that returns true at the first entry whose class and method names both match
        /// ordinally, so names differing only in case do not match.
        /// </summary>
        private static bool IsKnownFunction(ProfiledMethodInfo method, (string ClassName, string MethodName)[] knownFunctions)
        {
            for (var i = 0; i < knownFunctions.Length; i++)
            {
                var functionMatch = knownFunctions[i];
                if (string.Equals(method.ClassName, functionMatch.ClassName, StringComparison.Ordinal) &&
                    string.Equals(method.MethodName, functionMatch.MethodName, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// A callback to split up traces quickly as they arrive to the single threaded trace builder
        /// </summary>
        protected override void Apply(BeginCallCommand command, ProfiledMethodInfo method)
        {
            // Commands from other threads, or those arriving before a trace exists, are dropped
            // here and never reach the base builder.
            if (command == null ||
                _currentTrace == null ||
                command.ThreadId != _threadId)
            {
                return;
            }

            // The Calls.Count check keeps an entry point that opens an empty trace from splitting
            // it, so the entry point becomes that trace's first call.
            if (_currentTrace.Calls.Count > 0 &&
                _entryPointFunctionIds.Contains(command.FunctionId))
            {
                Complete(_currentTrace);

                _currentTrace = null;

                // The next check dereferences _currentTrace, so it relies on this call having set
                // a new trace.
                EnsureCurrentTrace(command);
            }

            // The ThreadHelper.ThreadStart has been invoked, possibly async
            if (_currentTrace.Calls.Count == 2 &&
                _currentTrace.Methods.Count == 2 &&
                string.Equals(_currentTrace.Methods[0].ClassName, ThreadStartClassName, StringComparison.Ordinal) &&
                string.Equals(_currentTrace.Methods[0].MethodName, ThreadStartMethodName, StringComparison.Ordinal) &&
                // We know there are 2-ccalls, where the second is a major indicator that it is async
                _taskSchedulerIteratorFunctionIds.Contains(command.FunctionId))
            {
                // With exactly ThreadStart and one other call recorded, an iterator call ends that
                // two-call trace here and begins a new one.
                Complete(_currentTrace);

                _currentTrace = null;

                EnsureCurrentTrace(command);
            }

            // After any split, the base builder adds this call to the new trace, making the entry
            // point or iterator its first call.
            base.Apply(command, method);
        }
    }
}
