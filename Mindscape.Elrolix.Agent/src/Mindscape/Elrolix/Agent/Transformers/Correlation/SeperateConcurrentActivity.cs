/*
 * Splits time-overlapping activity out of a trace into new thread traces of the same bundle.
 * Transform first lifts Task.Delay calls that overlap an earlier-starting delay. It then
 * repeatedly lifts one call of the first overlapping pair found at equal tree depth. Each lift
 * builds a new TraceDetails under a synthetic "Concurrent activity" entry call and copies the call
 * into it, with its subtree for stack frames. The original is then replaced by a duration-1
 * ProfiledThreadCall that names the new trace by thread id and sequence number. Neither pass
 * changes anything unless there is an OutputBundleThreadMappingState for the bundle, which maps
 * call ids to thread ids.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

namespace Mindscape.Elrolix.Agent.Transformers.Correlation;

public class SeperateConcurrentActivity : ITraceTransformer
{
    public bool Handles(MethodPair method)
    {
        return method.Call.ParentId == 0;
    }

    /// <summary>
    /// The method argument is not read: both passes scan the whole trace held by context. Delays
    /// are split first, and the second pass recomputes its sequence number so it counts the traces
    /// the first pass added.
    /// </summary>
    public void Transform(MethodPair method, ITransformerContext context)
    {
        SeperateOverlappingDelays(context);
        SeperateOverlappingStackFrames(context);
    }

    private void SeperateOverlappingDelays(ITransformerContext context)
    {
        // Next free sequence number: one more than the highest SequenceNo among the bundle's
        // thread traces, or 1 when there are none. For example, existing 1 and 4 give 5. It is
        // read once and then incremented per lift.
        var seqNo = context.ProcessingContext.Bundle.ThreadTraces.Count == 0 ? 1 : context.ProcessingContext.Bundle.ThreadTraces.Max(t => t.SequenceNo) + 1;
        // Task.Delay calls sorted by start time. A null lookup becomes an empty list, and fewer
        // than two delays skip the pass.
        var delayCalls = context.GetByClassName("System.Threading.Tasks.Task")?.Where(p => p.MethodInfo.MethodName == "Delay").OrderBy(p => p.Call.Timestamp).ToList()
                         ?? new List<MethodPair>();

        if (delayCalls.Count > 1)
        {
            var bundle = context.ProcessingContext.Bundle;
            // Null when there is no state mediator or no mapping for this bundle key; the loop
            // then lifts nothing.
            var map = context.ProcessingContext.StateMediator?.Get<OutputBundleThreadMappingState>(bundle.Key, nameof(OutputBundleThreadMappingState));


            // Delays already lifted are recorded here so they never serve as the anchor of a later
            // comparison.
            var processedCalls = new List<ProfiledCall>();

            for (var i = 0; i < delayCalls.Count; i++)
            {
                var call = delayCalls[i].Call;

                if (map != null && !processedCalls.Contains(call))
                {
                    // The anchor is compared with every later-starting delay. Each one that
                    // overlaps it is lifted onto the thread the map gives for it, placed under the
                    // anchor's parent. Its children are not copied (recurse false).
                    for (var j = i + 1; j < delayCalls.Count; j++)
                    {
                        var next = delayCalls[j].Call;
                        if (CallsOverlap(call, next))
                        {
                            LiftCallToThreadTrace(context, map.GetThreadIdByCallId(next.Id), seqNo++, next, call.ParentId, false);
                            processedCalls.Add(next);
                        }
                    }
                }
            }
        }
    }

    private void SeperateOverlappingStackFrames(ITransformerContext context)
    {
        var bundle = context.ProcessingContext.Bundle;
        var seqNo = context.ProcessingContext.Bundle.ThreadTraces.Count == 0 ? 1 : context.ProcessingContext.Bundle.ThreadTraces.Max(t => t.SequenceNo) + 1;
        var map = context.ProcessingContext.StateMediator?.Get<OutputBundleThreadMappingState>(bundle.Key, nameof(OutputBundleThreadMappingState));

        if (map != null)
        {
            // Each pass rescans the trace because the lift below changes the call tree. The
            // ProfiledThreadCall left behind is skipped by the search, and the loop ends once no
            // overlapping pair is found.
            for (var searchResult = IdentifyConcurrentActivity(context); searchResult != null; searchResult = IdentifyConcurrentActivity(context))
            {
                var firstThread = map.GetThreadIdByCallId(searchResult.Item1.Id);
                var secondThread = map.GetThreadIdByCallId(searchResult.Item2.Id);

                // By default the later-starting call of the pair is lifted (Item2 on a tie) and
                // keeps its own thread.
                var targetThread = searchResult.Item2.Timestamp < searchResult.Item1.Timestamp ? firstThread : secondThread;
                var liftingCall = searchResult.Item2.Timestamp < searchResult.Item1.Timestamp ? searchResult.Item1 : searchResult.Item2;

                // When the two calls map to different threads, the one on the primary trace's
                // thread stays and the other is lifted. Example: Item1 at 100 on primary thread 5
                // and Item2 at 50 on thread 7; the default would lift Item1, but here Item2 goes
                // to thread 7.
                if (firstThread != secondThread)
                {
                    if (firstThread == bundle.PrimaryTrace.ThreadId)
                    {
                        targetThread = secondThread;
                        liftingCall = searchResult.Item2;
                    }

                    if (secondThread == bundle.PrimaryTrace.ThreadId)
                    {
                        targetThread = firstThread;
                        liftingCall = searchResult.Item1;
                    }
                }

                LiftCallToThreadTrace(context, targetThread, seqNo++, liftingCall, liftingCall.ParentId, true);
            }
        }
    }

    /// <summary>
    /// The new trace takes the bundle's process id and API key and the source trace's Frequency.
    /// Its synthetic entry call starts with the lifted call's timestamp and duration.
    /// </summary>
    private void LiftCallToThreadTrace(ITransformerContext context, int threadId, int sequenceNo, ProfiledCall liftingCall, int parentId, bool recurse)
    {
        var bundle = context.ProcessingContext.Bundle;
        var td = new TraceDetails(bundle.ProcessId, threadId, sequenceNo, bundle.ApiKey){ Frequency = context.Trace.Frequency };
        var seqMethod = new ProfiledMethodInfo()
        {
            ClassName = string.Empty,
            MethodName = "Concurrent activity"
        };
        td.Add(seqMethod);

        var seqCall = new ProfiledMethodCall()
        {
            Source = MethodCallSource.ExternalSource,
            Timestamp = liftingCall.Timestamp,
            Duration = liftingCall.Duration,
            ParentId = 0,
            FunctionId = seqMethod.FunctionId
        };
        td.Add(seqCall);
        // This must precede the copy, because CloneCallTree parents the copied call to EntryPoint
        // and widens it to cover the copies.
        td.SetEntryPoint(seqCall.Id, true);
        bundle.ThreadTraces.Add(td);

        CopyCallTreeToThreadTrace(liftingCall, td, context, recurse);

        // Placeholder left in the source trace. It refers to the new trace through ThreadId and
        // the trace's SequenceNo and sits under parentId, which is the lifted call's own parent
        // for stack frames and the anchor delay's parent for delays.
        var threadCall = new ProfiledThreadCall()
        {
            Timestamp = liftingCall.Timestamp,
            Duration = 1,
            ThreadingStyle = ThreadingStyle.Task,
            ThreadId = threadId,
            SequenceNo = td.SequenceNo,
            ParentId = parentId
        };

        // The placeholder is positioned relative to the lifted call, so it is inserted before that
        // call is removed.
        context.Trace.InsertBefore(threadCall, liftingCall);
        context.Trace.Remove(liftingCall, true);
        context.Trace.CleanRemovedCalls();

        // For stack frames the new trace is split again, so overlaps inside the lifted subtree
        // move to further traces.
        if (recurse)
        {
            Transform(new MethodPair {MethodInfo = seqMethod, Call = seqCall}, new TransformerContext(td, context.ProcessingContext));
        }
    }

    private void CopyCallTreeToThreadTrace(ProfiledCall liftingCall, ITraceDetails threadTrace, ITransformerContext context, bool recurse)
    {
        CloneCallTree(liftingCall, threadTrace.EntryPoint, threadTrace, context, recurse);
    }

    /// <summary>
    /// Copies one call under targetParent and, when recurse is set, its children, which are looked
    /// up in the source context by the original call's id. Calls of any other type, such as
    /// ProfiledThreadCall, produce no clone and are dropped together with their subtree.
    /// </summary>
    private void CloneCallTree(ProfiledCall callToCopy, ProfiledCall targetParent, ITraceDetails targetTrace, ITransformerContext context, bool recurse)
    {
        var methodCall = callToCopy as ProfiledMethodCall;
        var queryCall = callToCopy as ProfiledQueryCall;
        var externalCall = callToCopy as ProfiledExternalCall;
        var exceptionCall = callToCopy as ProfiledExceptionCall;

        ProfiledCall clonedCall = null;

        if (methodCall != null)
            clonedCall = CloneMethodCall(methodCall, targetTrace, context);
        if (queryCall != null)
            clonedCall = CloneQueryCall(queryCall, targetTrace, context);
        if (externalCall != null)
            clonedCall = CloneExternalCall(externalCall, targetTrace, context);
        if (exceptionCall != null)
            clonedCall = CloneExceptionCall(exceptionCall, targetTrace, context);

        if (clonedCall != null)
        {
            clonedCall.ParentId = targetParent.Id;
            targetTrace.Add(clonedCall);

            // Widens the entry point to span every copy. Example: entry at 100 lasting 50 and
            // clone at 90 lasting 80. The first step gives an entry at 90 lasting 60; the second
            // sees the clone end at 170, past 150, and sets the duration to 80.
            if (clonedCall.Timestamp < targetTrace.EntryPoint.Timestamp)
            {
                targetTrace.EntryPoint.Duration += targetTrace.EntryPoint.Timestamp - clonedCall.Timestamp;
                targetTrace.EntryPoint.Timestamp = clonedCall.Timestamp;
            }

            if (clonedCall.Timestamp + clonedCall.Duration > targetTrace.EntryPoint.Timestamp + targetTrace.EntryPoint.Duration)
            {
                targetTrace.EntryPoint.Duration = clonedCall.Timestamp + clonedCall.Duration - targetTrace.EntryPoint.Timestamp;
            }

            if (recurse)
            {
                var allByParent = context.GetAllByParentId(callToCopy.Id);
                if (allByParent != null)
                {
                    foreach (var child in allByParent)
                    {
                        // Children hang under clonedCall, whose Id is read after it was added to
                        // the target trace.
                        CloneCallTree(child, clonedCall, targetTrace, context, true);
                    }
                }
            }
        }
    }

    /// <summary>
    /// Each clone method needs exactly one matching metadata entry in the source trace. None throws
    /// the explicit InvalidOperationException, and more than one makes SingleOrDefault throw. The
    /// entry is added to the target trace; Id and ParentId are not copied, and the caller sets the
    /// parent.
    /// </summary>
    private ProfiledCall CloneMethodCall(ProfiledMethodCall methodCall, ITraceDetails targetTrace, ITransformerContext context)
    {
        var methodInfo = context.Trace.Methods.SingleOrDefault(i => i.FunctionId == methodCall.FunctionId);

        if (methodInfo == null)
            throw new InvalidOperationException("Method info not found");

        targetTrace.Add(methodInfo);

        return new ProfiledMethodCall
        {
            Arguments = methodCall.Arguments,
            Duration = methodCall.Duration,
            DurationExcludingChildren = methodCall.DurationExcludingChildren,
            ErrorCount = methodCall.ErrorCount,
            FunctionId = methodCall.FunctionId,
            InstanceCount = methodCall.InstanceCount,
            InstanceId = methodCall.InstanceId,
            IsTail = methodCall.IsTail,
            MaxDuration = methodCall.MaxDuration,
            MinDuration = methodCall.MinDuration,
            ProcessingDuration = methodCall.ProcessingDuration,
            ReturnValue = methodCall.ReturnValue,
            Source = methodCall.Source,
            Tags = methodCall.Tags,
            Timestamp = methodCall.Timestamp
        };
    }

    private ProfiledCall CloneQueryCall(ProfiledQueryCall queryCall, ITraceDetails targetTrace, ITransformerContext context)
    {
        var queryInfo = context.Trace.Queries.SingleOrDefault(i => i.QueryId == queryCall.QueryId);

        if (queryInfo == null)
            throw new InvalidOperationException("Query info not found");

        targetTrace.Add(queryInfo);

        return new ProfiledQueryCall
        {
            Duration = queryCall.Duration,
            DurationExcludingChildren = queryCall.DurationExcludingChildren,
            QueryId = queryCall.QueryId,
            Tags = queryCall.Tags,
            Timestamp = queryCall.Timestamp
        };
    }

    private ProfiledCall CloneExternalCall(ProfiledExternalCall externalCall, ITraceDetails targetTrace, ITransformerContext context)
    {
        var callInfo = context.Trace.ExternalCalls.SingleOrDefault(i => i.CallId == externalCall.CallId);

        if (callInfo == null)
            throw new InvalidOperationException("External call info not found");

        targetTrace.Add(callInfo);

        return new ProfiledExternalCall
        {
            Duration = externalCall.Duration,
            DurationExcludingChildren = externalCall.DurationExcludingChildren,
            CallId = externalCall.CallId,
            Tags = externalCall.Tags,
            Timestamp = externalCall.Timestamp
        };
    }

    private ProfiledCall CloneExceptionCall(ProfiledExceptionCall exceptionCall, ITraceDetails targetTrace, ITransformerContext context)
    {
        var exceptionDetails = context.Trace.Exceptions.SingleOrDefault(i => i.ExceptionId == exceptionCall.ExceptionId);

        if (exceptionDetails == null)
            throw new InvalidOperationException("External call info not found");

        targetTrace.Add(exceptionDetails);

        return new ProfiledExceptionCall
        {
            Duration = exceptionCall.Duration,
            DurationExcludingChildren = exceptionCall.DurationExcludingChildren,
            ExceptionId = exceptionCall.ExceptionId,
            CorrelationId = exceptionCall.CorrelationId,
            InstanceId = exceptionCall.InstanceId,
            Tags = exceptionCall.Tags,
            Timestamp = exceptionCall.Timestamp
        };
    }

    /// <summary>
    /// Groups the calls into levels by distance from the entry point, breadth first. It returns the
    /// first pair within one level whose time spans overlap, or null. Calls in a level need not
    /// share a parent.
    /// </summary>
    private Tuple<ProfiledCall, ProfiledCall> IdentifyConcurrentActivity(ITransformerContext context)
    {
        var stack = new Dictionary<int, List<int>>();
        var depth = 0;

        // Level 0 holds only the entry point. Each loop adds level d from the calls whose parent
        // is in level d-1 and stops at the first empty depth, leaving that key absent.
        stack.Add(0, new List<int> { context.Trace.EntryPoint.Id });

        do
        {
            depth = depth + 1;
            var nextLevel = context.Trace.Calls
                .Where(c => stack[depth - 1].Contains(c.ParentId)).Select(c => c.Id).ToList();

            if (nextLevel.Count > 0)
            {
                stack.Add(depth, nextLevel);
            }

        } while (stack.ContainsKey(depth));

        foreach (var s in stack)
        {
            for (var i = 0; i < s.Value.Count; i++)
            {
                var call = context.Trace.GetCallById(s.Value[i]);

                if (call is ProfiledThreadCall)
                {
                    // Don't lift a thread call as delays don't work correctly
                    continue;
                }
                
                // Each call is compared only with those after it in its level, so Item1 is the
                // earlier-listed call.
                for (var j = i+1; j < s.Value.Count; j++)
                {
                    var other = context.Trace.GetCallById(s.Value[j]);

                    if (other is ProfiledThreadCall)
                    {
                        // Don't lift a thread call as delays don't work correctly
                        continue;
                    }
                    
                    if (CallsOverlap(call, other))
                        return new Tuple<ProfiledCall, ProfiledCall>(call, other);
                }
            }
        }

        return null;
    }

    /// <summary>
    /// Spans are half-open, so calls that only touch don't overlap: 0 lasting 10 and 10 lasting 10
    /// give 0 &lt; 20 but not 10 &lt; 10.
    /// </summary>
    private bool CallsOverlap(ProfiledCall a, ProfiledCall b)
    {
        var aEnd = a.Timestamp + a.Duration;
        var bEnd = b.Timestamp + b.Duration;
       
        return (a.Timestamp < bEnd && b.Timestamp < aEnd);
    }
}
