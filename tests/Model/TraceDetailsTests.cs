/*
 * Tests the in-memory trace tree. Calls get ids as they are added, a call stack assigns parents
 * and closes calls with durations, and removal and cleaning reshape the tree. Method and query
 * metadata are held once per id. Begin adds a call and pushes it so later calls nest under it,
 * while Child only adds a call under an explicit parent. The last test checks that a
 * GhostTraceDetails built over a trace keeps its own open calls after the original trace is
 * finished.
 */
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Model;

public class TraceDetailsTests
{
    /// <summary>
    /// Add assigns the next id, and Push makes the call the open frame, so the next Begin nests
    /// under it.
    /// </summary>
    private static ProfiledMethodCall Begin(TraceDetails trace, int functionId, long timestamp)
    {
        var call = new ProfiledMethodCall { FunctionId = functionId, Timestamp = timestamp };
        trace.Add(call);
        trace.Push(call);
        return call;
    }

    private static ProfiledMethodCall Child(TraceDetails trace, ProfiledCall parent, int functionId = 1)
    {
        // A null parent becomes ParentId 0, which marks a root.
        var call = new ProfiledMethodCall { FunctionId = functionId, ParentId = parent?.Id ?? 0 };
        trace.Add(call);
        return call;
    }

    [Fact]
    public void PushAndPopBuildTheTreeWithIdsParentsAndDurations()
    {
        var trace = new TraceDetails(1, 2, 3, "key");
        var root = Begin(trace, 10, 100);
        var inner = Begin(trace, 20, 110);
        var innermost = Begin(trace, 30, 120);

        // Ids count from 1 in the order calls are added, and each pushed call takes the open
        // frame's id as its parent.
        Assert.Equal(new[] { 1, 2, 3 }, trace.Calls.Select(c => c.Id));
        Assert.Equal(new[] { 0, 1, 2 }, trace.Calls.Select(c => c.ParentId));
        Assert.Same(root, trace.EntryPoint);
        Assert.Same(innermost, trace.Peek());

        // An end for a function that is not open changes nothing.
        trace.Pop(99, false, 130);
        Assert.Same(innermost, trace.Peek());

        // The end of the middle call also closes the call opened inside it.
        var returnValue = new VariableInfo { Name = "result" };
        // Popping function 20 at 150 closes the innermost call too: 150 − 120 = 30 for it and 150
        // − 110 = 40 for the middle call. The middle call also gets the return value.
        trace.Pop(20, false, 150, returnValue);
        Assert.Equal(30, innermost.Duration);
        Assert.Equal(40, inner.Duration);
        Assert.Same(returnValue, inner.ReturnValue);
        Assert.Same(root, trace.Peek());
        Assert.False(trace.Finalized);

        // A root left by a tail call does not finish the trace; its callee runs at the root.
        trace.Pop(10, true, 160);
        Assert.False(trace.Finalized);
        // The callee begun after the tail exit gets parent 0, which makes it a sibling of the
        // root.
        var tailCallee = Begin(trace, 40, 160);
        Assert.Equal(0, tailCallee.ParentId);
        trace.Pop(40, false, 200);
        // The trace only finishes now, after a non-tail exit empties the stack. The root's
        // duration is 160 − 100 = 60, set at its tail exit.
        Assert.True(trace.Finalized);
        Assert.Equal(60, root.Duration);
        Assert.True(root.IsTail);
        Assert.Equal(new ProfiledCall[] { root, tailCallee }, trace.GetChildrenByParentId(0));
    }

    [Fact]
    public void RemovedCallsLeaveLookupsAndCleaningMovesKeptChildrenUp()
    {
        var trace = new TraceDetails(1, 2, 3, "key");
        var root = Child(trace, null);
        var frame = Child(trace, root);
        var kept = Child(trace, frame);
        var subtree = Child(trace, root);
        var subtreeChild = Child(trace, subtree);
        var sibling = Child(trace, root);

        // Removing frame alone leaves kept unmarked, while removing subtree with its children
        // marks subtreeChild as well. The lookups skip removed calls either way.
        trace.Remove(frame);
        trace.Remove(subtree, includeChildren: true);

        Assert.True(subtreeChild.Removed);
        Assert.False(kept.Removed);
        Assert.Null(trace.GetCallById(frame.Id));
        Assert.Equal(new ProfiledCall[] { sibling }, trace.GetChildrenByParentId(root.Id));

        // Cleaning drops removed calls from the list and reattaches kept to root, its nearest
        // surviving ancestor.
        trace.CleanRemovedCalls();

        Assert.Equal(new ProfiledCall[] { root, kept, sibling }, trace.Calls);
        Assert.Equal(root.Id, kept.ParentId);
        Assert.Equal(new ProfiledCall[] { kept, sibling }, trace.GetChildrenByParentId(root.Id));
        Assert.Same(sibling, trace.GetCallById(sibling.Id));

        // Removing the entry point makes the first remaining root the entry point.
        kept.ParentId = 0;
        trace.Remove(root);
        trace.CompactRemovedCalls();
        Assert.Same(kept, trace.EntryPoint);
        Assert.Equal(0, sibling.ParentId);
        // Ids 1 to 6 were handed out before, so the new call gets 7; removed ids are not reused.
        Assert.Equal(7, Child(trace, kept).Id);
    }

    [Fact]
    public void InsertsKeepTheParentsChildOrderAndIndexesFollowDirectChanges()
    {
        var trace = new TraceDetails(1, 2, 3, "key");
        var root = Child(trace, null);
        var first = Child(trace, root);
        var last = Child(trace, root);

        var before = new ProfiledThreadCall { ParentId = root.Id };
        // Inserted calls get ids in insertion order (4, then 5). Their place among the parent's
        // children follows the neighbour they were inserted next to.
        trace.InsertBefore(before, last);
        var after = new ProfiledMethodCall { ParentId = root.Id };
        trace.InsertAfter(after, first);

        Assert.Equal(new ProfiledCall[] { first, after, before, last }, trace.GetChildrenByParentId(root.Id));
        Assert.Equal(new[] { 4, 5 }, new[] { before.Id, after.Id });
        Assert.Same(after, trace.GetCallById(5));

        // A call moved by setting its ParentId is found under its new parent.
        last.ParentId = first.Id;
        Assert.Equal(new ProfiledCall[] { last }, trace.GetChildrenByParentId(first.Id));
        Assert.DoesNotContain(last, trace.GetChildrenByParentId(root.Id));

        // Calls added to the list directly are found, and new ids continue after theirs.
        var copy = new TraceDetails(1, 2, 3, "key");
        // The lookups see calls added straight to Calls, and the next id continues after the
        // highest one present (5 → 6).
        copy.Calls.AddRange(trace.Calls);
        Assert.Same(root, copy.EntryPoint);
        Assert.Same(last, copy.GetCallById(last.Id));
        Assert.Equal(6, Child(copy, root).Id);
    }

    [Fact]
    public void MetadataIsHeldOncePerIdAndRecordsWithoutIdsGetNewOnes()
    {
        var trace = new TraceDetails(1, 2, 3, "key");
        var synthetic = new ProfiledMethodInfo { ClassName = "", MethodName = "Concurrent activity" };
        // A method info without an id gets the next free one, 1.
        trace.Add(synthetic);
        Assert.Equal(1, synthetic.FunctionId);
        var call = Child(trace, null, synthetic.FunctionId);

        // A profiled method bringing the assigned id moves the assigned method and its calls.
        var profiled = new ProfiledMethodInfo { FunctionId = 1, ClassName = "A", MethodName = "B" };
        // Adding the same instance again, or another method with id 1, stores nothing new. The
        // list ends with two methods, and the first holder of id 1 is kept.
        trace.Add(profiled);
        trace.Add(profiled);
        trace.Add(new ProfiledMethodInfo { FunctionId = 1, ClassName = "Other" });

        Assert.Equal(2, trace.Methods.Count);
        Assert.Same(profiled, trace.FindMethodInfo(1));
        Assert.Same(synthetic, trace.FindMethodInfo(call.FunctionId));
        // The call that used the synthetic method follows it to its new id.
        Assert.NotEqual(1, call.FunctionId);

        var query = new ProfiledQueryInfo { CommandText = "select 1" };
        trace.Add(query);
        var shared = new ProfiledQueryInfo { CommandText = "select 2" };
        var other = new TraceDetails(1, 2, 4, "key");
        other.Add(new ProfiledQueryInfo());
        other.Add(shared);
        // shared is added twice but listed once, and query and shared take ids 1 and 2 here.
        trace.Add(shared);
        trace.Add(shared);

        Assert.Equal(1, query.QueryId);
        Assert.Equal(2, shared.QueryId);
        Assert.Equal(new ProfiledQueryInfo[] { query, shared }, trace.Queries);
    }

    [Fact]
    public void GhostTakesOverTheOpenCallsOfATerminatedTrace()
    {
        var trace = new TraceDetails(1, 2, 3, "key");
        trace.Add(new ProfiledMethodInfo { FunctionId = 10, ClassName = "A", MethodName = "Run" });
        Begin(trace, 10, 100);
        var inner = Begin(trace, 20, 110);

        // The ghost is made while the trace still has both calls open.
        ITraceDetails ghost = new GhostTraceDetails(trace);
        // Iterating a copy of the stack lets the loop pop from the trace itself.
        foreach (var open in trace.CopyCallStack())
        {
            trace.Pop(open.FunctionId, false, 150);
        }

        Assert.True(trace.Finalized);
        Assert.Equal(40, inner.Duration);
        Assert.Equal(trace.Key, ghost.Key);
        Assert.Equal("A::Run", ghost.DisplayName);

        // Popping the inner function on the ghost leaves the ghost open until the entry call 10 is
        // popped.
        ghost.Pop(20, false, 170);
        Assert.False(ghost.Finalized);
        ghost.Pop(10, false, 180);
        Assert.True(ghost.Finalized);
        // The ghost's later pops do not change the original call's duration of 150 − 110 = 40.
        Assert.Equal(40, inner.Duration);
    }
}
