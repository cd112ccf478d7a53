using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// One node of a trace's call tree. Id is assigned when the call is added to a trace; ParentId 0
/// marks a root call. Times are profiler ticks.
/// </summary>
public abstract class ProfiledCall
{
    private int _parentId;

    public int Id { get; internal set; }

    public int ParentId
    {
        get => _parentId;
        set
        {
            if (_parentId == value)
            {
                return;
            }

            var oldParentId = _parentId;
            _parentId = value;
            Owner?.OnCallReparented(this, oldParentId);
        }
    }

    public long Timestamp { get; set; }

    public long Duration { get; set; }

    public long DurationExcludingChildren { get; init; }

    /// <summary>
    /// Set when the call is removed from its trace; the call leaves the trace's list when the
    /// removed calls are cleaned.
    /// </summary>
    public bool Removed { get; internal set; }

    public TagCollection Tags { get; set; }

    /// <summary>
    /// The trace whose indexes hold this call, told when the call changes parent.
    /// </summary>
    internal TraceDetails Owner { get; set; }
}
