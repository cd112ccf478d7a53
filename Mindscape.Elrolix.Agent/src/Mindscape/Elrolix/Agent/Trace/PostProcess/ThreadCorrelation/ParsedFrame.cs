/*
 * Wraps a profiled call as a node of a call tree, with parent and child links, a lazily created
 * ProfiledCallNode, and mutable correlation attributes filled in by later analysis.
 * BuildExecutionPath walks the frame's subtree in pre-order into one shared array, and each
 * visited frame records its own slice of it. Descendants can then answer path, index and
 * containment queries against that same array without allocating again.
 */
using System.Collections;
using System.Runtime.CompilerServices;
using Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation.Parser;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

public class ParsedFrame
{
    private ProfiledCallNode? _node;

    private ParsedFrame[]? _executionPath;
    private int _executionPathOrdinal;
    private int _executionPathTerminator;

    private List<ParsedFrame>? _children;

    public ParsedFrame(ProfiledCallNode node, ParsedFrame? parent) : this(node)
    {
        Parent = parent;
        // Appends to the parent's children, so sibling order follows construction order.
        Parent?.AddChild(this);
    }
    
    /// <summary>
    /// Sets node.Frame so that the node and the frame reference each other.
    /// </summary>
    public ParsedFrame(ProfiledCallNode node) : this(node.OwningTrace, node.Call, node.MethodInfo)
    {
        _node = node;
        node.Frame = this;
    }

    internal ParsedFrame(ITraceDetails owningTrace, ProfiledCall call, ProfiledMethodInfo? methodInfo)
    {
        OwningTrace = owningTrace;
        Call = call;
        MethodInfo = methodInfo;
        MethodCall = call as ProfiledMethodCall;
        Timestamp = call.Timestamp;
        CallId = call.Id;
        // Any call type not listed here maps to Unknown.
        CallType = call switch
        {
            ProfiledMethodCall => ProfiledCallType.Method,
            ProfiledQueryCall => ProfiledCallType.Query,
            ProfiledExternalCall => ProfiledCallType.External,
            ProfiledExceptionCall => ProfiledCallType.Exception,
            ProfiledThreadCall => ProfiledCallType.Thread,
            _ => ProfiledCallType.Unknown
        };
    }

    public ProfiledCallNode Node
    {
        get
        {
            if (_node != null)
            {
                return _node;
            }

            // Frames built with the internal constructor have no node; one is created on first
            // access, linked back to this frame, and reused afterwards.
            _node = new ProfiledCallNode(OwningTrace, Call)
            {
                Frame = this,
                MethodInfo = MethodInfo
            };
            
            return _node;
        }
    }
    
    public ParsedFrame? Parent { get; set; }
    
    public List<ParsedFrame> Children => _children ??= new List<ParsedFrame>(1);

    internal int ChildCount => _children?.Count ?? 0;
    
    /// <summary>
    /// Requires an index below ChildCount; when there are no children the list is null.
    /// </summary>
    internal ParsedFrame GetChild(int index) => _children![index];

    internal void AddChild(ParsedFrame child)
    {
        (_children ??= new List<ParsedFrame>(1)).Add(child);
    }

    /// <summary>
    /// Replaces the list, which drops any children added before; zero or negative counts do
    /// nothing.
    /// </summary>
    internal void ReserveChildren(int childCount)
    {
        if (childCount > 0)
        {
            _children = new List<ParsedFrame>(childCount);
        }
    }

    public IEnumerable<ParsedFrame> ExecutionPath
    {
        get
        {
            // Empty until BuildExecutionPath has run on this frame or on an ancestor, since both
            // bounds start at zero.
            for (var i = _executionPathOrdinal; i < _executionPathTerminator; i++)
            {
                yield return _executionPath![i];
            }
        }
    }
    
    public long Timestamp { get; }

    public ProfiledCall Call { get; }
    public ProfiledMethodCall? MethodCall { get; }
    public ProfiledMethodInfo? MethodInfo { get; }
    public ProfiledCallType CallType { get; }
    public ITraceDetails OwningTrace { get; }
    
    public AsyncStateMachineInfo? StateMachine { get; set; }
    public AsyncStateMachineExecutionStage? ExecutionStage { get; set; }
    
    public ThreadEntryPoint? EntryPointDetails { get; set; }
    public ThreadExitPoint? ExitPointDetails { get; set; }
    
    public bool Identified { get; set; }
    
    public long ExecutionContextId { get; set; }
    public long TaskInstanceId { get; set; }
    public long ContinuationTaskId { get; set; }
    public string? McpCorrelationId { get; set; }
    public bool InferredAsyncCallback { get; set; }

    public FrameAction Action { get; set; }
    
    /// <summary>
    /// Example: SequenceNo 3 and CallId 42 give 3000042; keys stay distinct across traces as long
    /// as CallId stays below one million.
    /// </summary>
    public long CallKey => OwningTrace.SequenceNo * 1000_000L + CallId;
    public int CallId { get; }

    public IEnumerable<ParsedFrame> GetAncestors()
    {
        var ancestor = Parent;
        while (ancestor != null)
        {
            yield return ancestor;
            ancestor = ancestor.Parent;
        }
    }

    public void BuildExecutionPath()
    {
        // One slot per call in the trace, so the subtree must hold no more frames than the trace
        // has calls.
        _executionPath = new ParsedFrame[OwningTrace.Calls.Count];
        var ordinal = 0;
        Traverse(ref _executionPath, ref ordinal);
    }

    internal bool ExecutionPathContains(ParsedFrame candidate)
    {
        var path = _executionPath!;
        for (var i = _executionPathOrdinal; i < _executionPathTerminator; i++)
        {
            if (ReferenceEquals(path[i], candidate))
            {
                return true;
            }
        }

        return false;
    }

    internal ParsedFrame[] CopyExecutionPathToArray()
    {
        var length = _executionPathTerminator - _executionPathOrdinal;
        var copy = new ParsedFrame[length];
        Array.Copy(_executionPath!, _executionPathOrdinal, copy, 0, length);
        return copy;
    }

    internal int ExecutionPathCount => _executionPathTerminator - _executionPathOrdinal;

    internal ParsedFrame GetExecutionPathFrame(int index) => _executionPath![_executionPathOrdinal + index];

    internal int IndexOfInExecutionPath(ParsedFrame? candidate)
    {
        // Example: a root R with children A (which has child C) and B fills R, A, C, B.
        // R.IndexOf(C) is 2 and A.IndexOf(C) is 1, while A.IndexOf(B) is -1 because B lies outside
        // A's slice; frames from another build also return -1.
        if (candidate == null || !ReferenceEquals(_executionPath, candidate._executionPath))
        {
            return -1;
        }

        if (candidate._executionPathOrdinal < _executionPathOrdinal ||
            candidate._executionPathOrdinal >= _executionPathTerminator)
        {
            return -1;
        }

        return candidate._executionPathOrdinal - _executionPathOrdinal;
    }

    internal ParsedFrame GetRoot()
    {
        var current = this;
        while (current.Parent != null)
        {
            current = current.Parent;
        }
        return current;
    }

    /// <summary>
    /// Pre-order walk: writes this frame, then each child's subtree, so every subtree takes up one
    /// contiguous run of the shared array.
    /// </summary>
    private void Traverse(ref ParsedFrame[] executionPath, ref int ordinal)
    {
        var start = ordinal;
        executionPath[ordinal++] = this;

        if (_children != null)
        {
            for (var i = 0; i < _children.Count; i++)
            {
                _children[i].Traverse(ref executionPath, ref ordinal);
            }
        }

        // Set after the children are written, so the range ends just past the last descendant.
        _executionPath = executionPath;
        _executionPathOrdinal = start;
        _executionPathTerminator = ordinal;
    }

    public override string ToString()
    {
        return CallType switch
        {
            ProfiledCallType.Method => $"{Action}:{MethodInfo!.FullName}",
            _ => $"{Action}:{CallType}"
        };
    }
}
