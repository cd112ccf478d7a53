/*
 * Turns a flat list of profiled calls into a tree of ParsedFrame objects rooted at the trace's
 * entry point, then labels each frame with a FrameAction. ConvertToTree sorts calls by Id if
 * needed and chooses an array or a dictionary as the Id-to-frame lookup. It then links each call
 * under its parent, and only after every frame is linked does it run the identification pass.
 * Method frames are classified by GetIdentifierOrdinal, which tries a fixed sequence of checks.
 * ApplyIdentifierAction then passes the frame to the entry at that ordinal in the shared static
 * _actionIdentifiers array, so the array's positions and the ordinals must stay in step.
 */
namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;

using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser.CallTree.ActionIdentifiers;
using Mindscape.Elrolix.APM.Messages.Binary;

public static class CallTreeBuilder
{
    /// <summary>
    /// Returns the root frame. Throws CallTreeParsingException when there is no entry point, when
    /// the method info for a method call is missing, when a parent cannot be found (unless orphan
    /// repair applies), or when an Id is repeated. Because calls are linked in ascending Id order,
    /// a parent is found only if its Id is lower than its child's.
    /// </summary>
    public static ParsedFrame ConvertToTree(ITraceDetails trace)
    {
        if (trace is null)
        {
            throw new ArgumentNullException(nameof(trace));
        }

        if (trace.EntryPoint is null)
        {
            throw new CallTreeParsingException("No entrypoint defined: " + trace.Key + " - " + trace.DisplayName);
        }

        // The root frame needs the entry point's method info. A trace whose entry point has none
        // cannot be parsed at all.
        var methodInfo = trace.FindMethodInfo(trace.EntryPoint.FunctionId);
        if (methodInfo is null)
        {
            throw new CallTreeParsingException($"Could not find entrypoint method info {trace.EntryPoint.FunctionId} for call {trace.EntryPoint.Id}");
        }

        var rootFrame = new ParsedFrame(trace, trace.EntryPoint, methodInfo);

        // Trace calls are normally appended in increasing Id order. Only sort if
        // we observe an out-of-order prefix – avoids an O(n log n) OrderBy on
        // already-sorted arrays (typically hundreds of calls).
        var calls = trace.Calls;
        // Stops at the first inversion. The sorted copy is a new list held only in the local
        // variable, so trace.Calls itself is left in its original order.
        for (var sortCheck = 1; sortCheck < calls.Count; sortCheck++)
        {
            if (calls[sortCheck - 1].Id > calls[sortCheck].Id)
            {
                calls = calls.OrderBy(call => call.Id).ToList();
                break;
            }
        }

        // After the sort, the last call has the largest Id. With no calls, the entry point's Id
        // stands in so the range checks below still have a bound.
        var maxCallId = calls.Count == 0 ? trace.EntryPoint.Id : calls[calls.Count - 1].Id;

        // Use a dense array instead of Dictionary<int,…> when the call ids form a
        // compact 0..N range. Datasets with sparse or negative ids fall back to
        // Dictionary.
        var useDense =
            calls.Count > 0 &&
            calls[0].Id >= 0 &&
            trace.EntryPoint.Id >= 0 &&
            trace.EntryPoint.Id <= maxCallId &&
            maxCallId <= calls.Count * (long)2 + 16;
        // The array is sized maxCallId + 1 so that index maxCallId is valid. The useDense
        // condition keeps it at most about twice the call count plus 16. For example, 100 calls
        // with ids up to 180 give 180 <= 216, so the dense path is used. Ids up to 300 fall back
        // to the dictionary. The long cast keeps calls.Count * 2 from overflowing int.
        var denseArray = useDense ? new ParsedFrame[maxCallId + 1] : null;
        var legacyDict = useDense ? null : new Dictionary<int, ParsedFrame>(calls.Count);

        // Count children per parent so each ParsedFrame's internal list is sized
        // exactly once (avoids List<T> growth thrash on hot fan-out nodes).
        int[]? childCounts = null;
        if (useDense)
        {
            childCounts = new int[denseArray!.Length];
            for (var i = 0; i < calls.Count; i++)
            {
                var c = calls[i];
                // Skips the same calls the linking loop does not place under a real parent, so
                // only frames that will look up a positive parent are counted.
                if (c == trace.EntryPoint || c.ParentId <= 0 || c.Removed)
                {
                    continue;
                }

                // A ParentId past the end of the array is not counted here. Such a call later gets
                // a null parent and is either attached to the root or rejected.
                if (c.ParentId < childCounts.Length)
                {
                    childCounts[c.ParentId]++;
                }
            }

            // The root is counted like any other parent, through the ParentId of calls pointing at
            // the entry point's Id.
            rootFrame.ReserveChildren(childCounts[trace.EntryPoint.Id]);
            denseArray[trace.EntryPoint.Id] = rootFrame;
        }
        else
        {
            legacyDict!.Add(trace.EntryPoint.Id, rootFrame);
        }

        // Orphan repair applies only when the trace has a non-zero OperationId without a conflict.
        // Calls with ParentId <= 0, or whose parent is not found, are then attached to the root
        // instead of being skipped or throwing.
        var orphanRepairEnabled = trace.OperationId != 0 && !trace.OperationIdConflict;

        foreach (var call in calls)
        {
            // Without orphan repair, calls with ParentId <= 0 are dropped silently rather than
            // treated as errors.
            if (call == trace.EntryPoint || call.Removed || (call.ParentId <= 0 && !orphanRepairEnabled))
            {
                continue;
            }

            ProfiledMethodInfo? methodCallInfo = null;
            // Only ProfiledMethodCall instances carry a FunctionId. Any other kind of call gets a
            // frame with a null MethodInfo.
            if (call is ProfiledMethodCall methodCall)
            {
                methodCallInfo = trace.FindMethodInfo(methodCall.FunctionId);
                if (methodCallInfo is null)
                {
                    throw new CallTreeParsingException($"Could not find method info {methodCall.FunctionId} for call {call.Id}");
                }
            }

            var current = new ParsedFrame(trace, call, methodCallInfo);
            if (useDense)
            {
                // Safe to index by call.Id because, on the dense path, every call Id lies between
                // the first Id (>= 0) and maxCallId.
                current.ReserveChildren(childCounts![call.Id]);
            }

            // Parent resolution order: a non-positive ParentId under orphan repair goes straight
            // to the root; otherwise the parent is looked up in the array or dictionary.
            ParsedFrame? parentFrame;
            if (orphanRepairEnabled && call.ParentId <= 0)
            {
                parentFrame = rootFrame;
            }
            else if (useDense)
            {
                // A slot is still null if the parent's Id is higher than this call's Id, because
                // frames are stored only as the sorted loop reaches them.
                parentFrame = call.ParentId >= 0 && call.ParentId < denseArray!.Length
                    ? denseArray[call.ParentId]
                    : null;
            }
            else
            {
                legacyDict!.TryGetValue(call.ParentId, out parentFrame);
            }

            // Under orphan repair, a parent that is missing or out of range is replaced by the
            // root.
            if (parentFrame is null)
            {
                if (orphanRepairEnabled)
                {
                    parentFrame = rootFrame;
                }
                else
                {
                    throw new CallTreeParsingException($"Lookup does not contain call {call.ParentId}, parent of {call.Id}");
                }
            }

            // Sets both directions of the link, so each frame can reach its parent and the
            // parent's children include it.
            current.Parent = parentFrame;
            parentFrame.AddChild(current);

            if (useDense)
            {
                // The array does not reject a repeated Id by itself, so this explicit check gives
                // the same outcome as the dictionary path. There, Dictionary.Add throws
                // ArgumentException for a duplicate key.
                if (denseArray![call.Id] is not null)
                {
                    throw new CallTreeParsingException($"Lookup already contains call {call.Id}");
                }

                denseArray[call.Id] = current;
            }
            else
            {
                legacyDict!.Add(call.Id, current);
            }
        }

        // Identification runs only after every frame exists and is linked, so identifiers see a
        // complete tree.
        if (useDense)
        {
            IdentifyFrame(rootFrame);
            // Walks frames in ascending Id order, starting with the root.
            for (var i = 0; i < calls.Count; i++)
            {
                var c = calls[i];
                // Uses the same skip filter as the linking loop, so every call reaching this line
                // has a frame stored at its Id.
                if (c == trace.EntryPoint || c.Removed || (c.ParentId <= 0 && !orphanRepairEnabled))
                {
                    continue;
                }

                IdentifyFrame(denseArray![c.Id]!);
            }
        }
        else
        {
            // Enumerates every stored frame, root included. Dictionary does not promise any
            // particular visiting order.
            foreach (var frame in legacyDict!.Values)
            {
                IdentifyFrame(frame);
            }
        }

        return rootFrame;
    }

    /// <summary>
    /// Frames of any call type other than Method or Exception keep their default Action and stay
    /// unidentified.
    /// </summary>
    private static void IdentifyFrame(ParsedFrame frame)
    {
        switch (frame.CallType)
        {
            case ProfiledCallType.Method:
                IdentifyMethodAction(frame);
                break;

            case ProfiledCallType.Exception:
                frame.Action = FrameAction.Exception;
                frame.Identified = true;
                break;
        }
    }

    /// <summary>
    /// Checks both arguments for null, then classifies from the frame alone.
    /// </summary>
    internal static void IdentifyMethodAction(ProfiledCallNode node, ParsedFrame frame)
    {
        if (frame is null) throw new ArgumentNullException(nameof(frame));
        if (node is null) throw new ArgumentNullException(nameof(node));

        IdentifyMethodAction(frame);
    }

    /// <summary>
    /// Sets Action and possibly Identified on a frame. Throws if the frame has no method info.
    /// </summary>
    private static void IdentifyMethodAction(ParsedFrame frame)
    {
        var methodInfo = frame.MethodInfo;
        if (methodInfo is null)
        {
            throw new InvalidOperationException("Node must have a MethodInfo set");
        }

        var className = methodInfo.ClassName;
        var methodName = methodInfo.MethodName;

        // Shortcut for the common case. Every class name in the lookup table starts with 'S' or
        // 'M'. For any other first letter, including an empty name (where default '\0' is used),
        // the frame can only match the async-state-machine name forms or a marker method, so those
        // are checked here. For example, class "App.Worker" with method "Save" becomes
        // CodeExecution at once.
        if (methodInfo.FunctionId != 100)
        {
            var first = className.Length > 0 ? className[0] : default;
            if (first is not 'S' and not 'M')
            {
                if (!methodName.EndsWith(":[AsyncStateMachine]", StringComparison.Ordinal)
                    && !methodName.StartsWith("await ", StringComparison.Ordinal)
                    && !McpCorrelationIdentifier.IsMarkerMethod(className, methodName)
                    && !AutomaticRequestIdentifier.IsMarkerMethod(className, methodName))
                {
                    frame.Action = FrameAction.CodeExecution;
                    return;
                }
            }
        }

        // Classes starting with 'S' or 'M', FunctionId 100, and the name forms above all fall
        // through to the full classification.
        var identifierOrdinal = GetIdentifierOrdinal(frame, methodInfo, className, methodName);
        if (identifierOrdinal >= 0)
        {
            ApplyIdentifierAction(identifierOrdinal, frame);
            frame.Identified = true;
        }
        else
        {
            // A frame already marked Identified keeps its existing Action. Otherwise it is
            // labelled plain code execution.
            if (!frame.Identified)
            {
                frame.Action = FrameAction.CodeExecution;
            }
        }
    }

    /// <summary>
    /// Returns the index into _actionIdentifiers, or -1 if no identifier applies. The checks run in
    /// priority order, so for example a marker method wins over any table entry.
    /// </summary>
    private static int GetIdentifierOrdinal(ParsedFrame frame, ProfiledMethodInfo methodInfo, string className, string methodName)
    {
        // A FunctionId of 100 is always routed to the entry-point identifier, whatever its names.
        if (methodInfo.FunctionId == 100)
        {
            return 0;
        }

        if (McpCorrelationIdentifier.IsMarkerMethod(className, methodName))
        {
            return 26;
        }

        if (AutomaticRequestIdentifier.IsMarkerMethod(className, methodName))
        {
            return 27;
        }

        var first = className.Length > 0 ? className[0] : default;
        // The cheap name filter runs before the identifier's Handles check on the frame's node, so
        // that check is called only for candidate classes.
        if (first == 'M' && IsPotentialFrameworkEntryPoint(className, methodName)
            && ((EntryPointIdentifier)_actionIdentifiers[0]).Handles(frame.Node, methodInfo))
        {
            return 0;
        }

        if (className == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext"
            && methodName == "WriteBody:[AsyncStateMachine]")
        {
            // Rewrites the name on the method info object itself, so anything reading it
            // afterwards sees "WriteBody". The table maps both forms to ordinal 1 either way.
            methodInfo.MethodName = "WriteBody";
            return 1;
        }

        // Table and suffix rules come after the entry-point check. A Kestrel or IIS entry point
        // that fails Handles can still match here, for example "HandleRequest:[AsyncStateMachine]"
        // giving 5.
        var methodOrdinal = GetMethodIdentifierOrdinal(className, methodName);
        if (methodOrdinal >= 0)
        {
            return methodOrdinal;
        }

        // This timer method counts only when the identifier's Handles check accepts the node.
        // Otherwise it stays unclassified.
        if (methodName == "CallCallback"
            && className == "System.Threading.TimerQueueTimer"
            && ((TimerCallbackCompletesTaskIdentifier)_actionIdentifiers[22]).Handles(frame.Node, methodInfo))
        {
            return 22;
        }

        return -1;
    }

    /// <summary>
    /// Each case casts _actionIdentifiers[i] to the type stored at position i. Reordering the array
    /// without updating these cases would throw InvalidCastException. An ordinal outside 0–27
    /// throws ArgumentOutOfRangeException.
    /// </summary>
    private static void ApplyIdentifierAction(int identifierOrdinal, ParsedFrame frame)
    {
        switch (identifierOrdinal)
        {
            case 0:
                ((EntryPointIdentifier)_actionIdentifiers[0]).Action(frame);
                break;
            case 1:
                ((ExitPointIdentifier)_actionIdentifiers[1]).Action(frame);
                break;
            case 2:
                ((ExecutionContextIdentifier)_actionIdentifiers[2]).Action(frame);
                break;
            case 3:
                ((ExecutionContextThreadPoolDispatchIdentifier)_actionIdentifiers[3]).Action(frame);
                break;
            case 4:
                ((CallbackExecutionIdentifier)_actionIdentifiers[4]).Action(frame);
                break;
            case 5:
                ((StateMachineIdentifier)_actionIdentifiers[5]).Action(frame);
                break;
            case 6:
                ((StateMachineBoxIdentifier)_actionIdentifiers[6]).Action(frame);
                break;
            case 7:
                ((AwaitingTaskIdentifier)_actionIdentifiers[7]).Action(frame);
                break;
            case 8:
                ((PushContinuationIdentifier)_actionIdentifiers[8]).Action(frame);
                break;
            case 9:
                ((EnqueueTaskToThreadPoolIdentifier)_actionIdentifiers[9]).Action(frame);
                break;
            case 10:
                ((ExecuteTaskFromThreadPoolIdentifier)_actionIdentifiers[10]).Action(frame);
                break;
            case 11:
                ((ExecutionStageIdentifier)_actionIdentifiers[11]).Action(frame);
                break;
            case 12:
                ((CompletesTaskIdentifer)_actionIdentifiers[12]).Action(frame);
                break;
            case 13:
                ((SetTaskResultIdentifier)_actionIdentifiers[13]).Action(frame);
                break;
            case 14:
                ((BlockingOnTaskIdentifier)_actionIdentifiers[14]).Action(frame);
                break;
            case 15:
                ((TaskWrapperIdentifier)_actionIdentifiers[15]).Action(frame);
                break;
            case 16:
                ((RunTaskWrapperIdentifier)_actionIdentifiers[16]).Action(frame);
                break;
            case 17:
                ((GetAwaiterIdentifier)_actionIdentifiers[17]).Action(frame);
                break;
            case 18:
                ((ThreadEntryIdentifier)_actionIdentifiers[18]).Action(frame);
                break;
            case 19:
                ((ThreadExitIdentifier)_actionIdentifiers[19]).Action(frame);
                break;
            case 20:
                ((IOCallbackScheduledIdentifier)_actionIdentifiers[20]).Action(frame);
                break;
            case 21:
                ((IOCallbackCompletedIdentifier)_actionIdentifiers[21]).Action(frame);
                break;
            case 22:
                ((TimerCallbackCompletesTaskIdentifier)_actionIdentifiers[22]).Action(frame);
                break;
            case 23:
                ((ContinueWithIdentifier)_actionIdentifiers[23]).Action(frame);
                break;
            case 24:
                ((TimerDelayIdentifier)_actionIdentifiers[24]).Action(frame);
                break;
            case 25:
                ((IgnoredMethodIdentifier)_actionIdentifiers[25]).Action(frame);
                break;
            case 26:
                ((McpCorrelationIdentifier)_actionIdentifiers[26]).Action(frame);
                break;
            case 27:
                ((AutomaticRequestIdentifier)_actionIdentifiers[27]).Action(frame);
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(identifierOrdinal));
        }
    }

    /// <summary>
    /// Arms are tried top to bottom on the method name, and the first whose class guard matches
    /// wins. The same method name can map to different ordinals by class: "Run" on ExecutionContext
    /// gives 4, but on StandardTaskContinuation gives 16. Many framework plumbing methods map to
    /// 25.
    /// </summary>
    private static int GetMethodIdentifierOrdinal(string className, string methodName)
    {
        var ordinal = methodName switch
        {
            "ToStatusBytes" when className == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.ReasonPhrases" => 1,
            "WriteBody" when className == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext" => 1,
            "WriteBody:[AsyncStateMachine]" when className == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext" => 1,
            "Capture" when className == "System.Threading.ExecutionContext" => 2,
            "RunFromThreadPoolDispatchLoop" when className == "System.Threading.ExecutionContext" => 3,
            "Run" when className == "System.Threading.ExecutionContext" => 4,
            "RunInternal" when className == "System.Threading.ExecutionContext" => 4,
            "GetStateMachineBox" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => 6,
            "AwaitUnsafeOnCompleted" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1"
                || className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" => 7,
            "AddTaskContinuation" when className == "System.Threading.Tasks.Task" => 8,
            "Enqueue" when className == "System.Threading.ThreadPoolWorkQueue" => 9,
            "ExecuteEntryUnsafe" when className == "System.Threading.Tasks.Task" => 10,
            "RunContinuations" when className == "System.Threading.Tasks.Task" => 12,
            "FinishContinuations" when className == "System.Threading.Tasks.Task" => 12,
            "SetResult" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1"
                || className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder" => 13,
            "GetResult" when className == "System.Runtime.CompilerServices.TaskAwaiter" => 14,
            ".ctor" when className == "System.Threading.Tasks.StandardTaskContinuation" => 15,
            "Run" when className == "System.Threading.Tasks.StandardTaskContinuation" => 16,
            "GetAwaiter" when className == "System.Threading.Tasks.Task" => 17,
            "ThreadStart" when className == "System.Threading.ThreadHelper" => 18,
            "Start" when className == "System.Threading.Thread" => 19,
            ".ctor" when className == "System.Net.Sockets.BaseOverlappedAsyncResult" => 20,
            "InvokeCallback" when className == "System.Net.LazyAsyncResult" => 21,
            "ContinueWithCore" when className == "System.Threading.Tasks.Task" => 23,
            "Change" when className == "System.Threading.TimerQueueTimer" => 24,
            "InitializeTaskAsPromise" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => 25,
            "SetExistingTaskResult" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => 25,
            "ScheduleAndStart" when className == "System.Threading.Tasks.Task" => 25,
            "InternalQueueTask" when className == "System.Threading.Tasks.TaskScheduler" => 25,
            "QueueTask" when className == "System.Threading.Tasks.ThreadPoolTaskScheduler" => 25,
            "UnsafeQueueUserWorkItemInternal" when className == "System.Threading.ThreadPool" => 25,
            "Dispatch" when className == "System.Threading.ThreadPoolWorkQueue" => 25,
            "SetStartHelper" when className == "System.Threading.Thread" => 25,
            "TimerSetup" when className == "System.Threading.Timer" => 25,
            "PerformIOCompletionCallback" when className == "System.Threading._IOCompletionCallback" => 25,
            ".ctor" when className == "System.Net.LazyAsyncResult" => 25,
            "get_Task" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder"
                || className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => 25,
            "Create" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder"
                || className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => 25,
            "Start" when className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder"
                || className == "System.Runtime.CompilerServices.AsyncTaskMethodBuilder`1" => 25,
            "RunOrScheduleAction" when className == "System.Threading.Tasks.AwaitTaskContinuation" => 25,
            _ => -1
        };

        // Exact table matches take precedence over the generic name rules below. That is why IIS
        // "WriteBody:[AsyncStateMachine]" yields 1 and not 5.
        if (ordinal >= 0)
        {
            return ordinal;
        }

        // Any class's async state-machine or await pseudo-method is treated as a state machine.
        if (methodName.EndsWith(":[AsyncStateMachine]", StringComparison.Ordinal)
            || methodName.StartsWith("await ", StringComparison.Ordinal))
        {
            return 5;
        }

        // Matches MoveNext on any class whose name contains "+AsyncStateMachineBox", since a
        // generic box type's name varies by its type arguments.
        if (methodName == "MoveNext" && className.Contains("+AsyncStateMachineBox"))
        {
            return 11;
        }

        return -1;
    }

    /// <summary>
    /// Name-only pre-filter for request-handling entry points in Kestrel, IIS and SignalR. A true
    /// result still needs EntryPointIdentifier.Handles to confirm.
    /// </summary>
    private static bool IsPotentialFrameworkEntryPoint(string className, string methodName)
    {
        if (className.StartsWith("Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol+<ProcessRequests>", StringComparison.Ordinal))
        {
            return true;
        }

        if (className == "Microsoft.AspNetCore.Server.Kestrel.Core.Internal.Http.HttpProtocol")
        {
            return methodName == "ProcessRequests";
        }

        if (className == "Microsoft.AspNetCore.Server.IIS.Core.IISHttpContext")
        {
            return methodName == "HandleRequest:[AsyncStateMachine]";
        }

        if (className.StartsWith("Microsoft.AspNetCore.Server.IIS.Core.IISHttpContextOfT`1", StringComparison.Ordinal))
        {
            return methodName.Contains("ProcessRequestAsync", StringComparison.Ordinal);
        }

        return className.StartsWith("Microsoft.AspNetCore.SignalR.Internal.DefaultHubDispatcher`1", StringComparison.Ordinal)
            && methodName.StartsWith("ExecuteHubMethod:", StringComparison.Ordinal);
    }

    /// <summary>
    /// Position is meaning: entry i must be the type that ApplyIdentifierAction casts at case i,
    /// and the literal ordinals in GetIdentifierOrdinal and GetMethodIdentifierOrdinal index into
    /// it. There are 28 entries, indices 0–27. The same instances are shared by every call.
    /// </summary>
    private static readonly ICallTreeActionIdentifier[] _actionIdentifiers =
    [
        new EntryPointIdentifier(),
        new ExitPointIdentifier(),
        new ExecutionContextIdentifier(),
        new ExecutionContextThreadPoolDispatchIdentifier(),
        new CallbackExecutionIdentifier(),
        new StateMachineIdentifier(),
        new StateMachineBoxIdentifier(),
        new AwaitingTaskIdentifier(),
        new PushContinuationIdentifier(),
        new EnqueueTaskToThreadPoolIdentifier(),
        new ExecuteTaskFromThreadPoolIdentifier(),
        new ExecutionStageIdentifier(),
        new CompletesTaskIdentifer(),
        new SetTaskResultIdentifier(),
        new BlockingOnTaskIdentifier(),
        new TaskWrapperIdentifier(),
        new RunTaskWrapperIdentifier(),
        new GetAwaiterIdentifier(),
        new ThreadEntryIdentifier(),
        new ThreadExitIdentifier(),
        new IOCallbackScheduledIdentifier(),
        new IOCallbackCompletedIdentifier(),
        new TimerCallbackCompletesTaskIdentifier(),
        new ContinueWithIdentifier(),
        new TimerDelayIdentifier(),
        new IgnoredMethodIdentifier(),
        new McpCorrelationIdentifier(),
        new AutomaticRequestIdentifier()
    ];
}
