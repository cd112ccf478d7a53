/*
 * Maps integer parent ids to their child calls in an array indexed by id, which doubles when a
 * requested id is past its end. Each slot keeps the first child inline and later ones in a list
 * created on the second add. The indexer returns the slot by reference, so adds and removes
 * through it change the stored entry, not a copy.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Trace.PostProcess.ThreadCorrelation;

/// <summary>Lightweight parent-child map with one inline slot per parent.</summary>
internal sealed class ParentRelationshipMap
{
    private ProfiledCallChildren[] _childrenByParent;

    /// <summary>
    /// Always at least two slots, and capacity + 1 makes room for an id equal to capacity. For
    /// example, capacity 5 gives 6 slots for ids 0 to 5.
    /// </summary>
    public ParentRelationshipMap(int capacity) =>
        _childrenByParent = new ProfiledCallChildren[Math.Max(2, capacity + 1)];

    public ref ProfiledCallChildren this[int parentId]
    {
        get
        {
            EnsureCapacity(parentId);
            return ref _childrenByParent[parentId];
        }
    }

    /// <summary>
    /// Never grows the array, so negative or out-of-range ids just report no children.
    /// </summary>
    public bool HasChildren(int parentId) =>
        (uint)parentId < (uint)_childrenByParent.Length && _childrenByParent[parentId].Count > 0;

    private void EnsureCapacity(int parentId)
    {
        // The unsigned compare makes negative ids look huge, so one test checks both bounds and
        // only negative ids reach the throw below.
        if ((uint)parentId < (uint)_childrenByParent.Length)
            return;

        if (parentId < 0)
            throw new ArgumentOutOfRangeException(nameof(parentId));

        int count = _childrenByParent.Length;
        // Doubles from the current length until the id fits. For example, length 6 and id 20 goes
        // to 12, then 24.
        while (count <= parentId)
            count *= 2;

        Array.Resize(ref _childrenByParent, count);
    }
}

internal struct ProfiledCallChildren
{
    private ProfiledCall? _first;
    private List<ProfiledCall>? _additional;

    public int Count => _first is null ? 0 : 1 + (_additional?.Count ?? 0);

    public ProfiledCall this[int index]
    {
        get
        {
            if (_first is null || (uint)index >= (uint)Count)
                throw new ArgumentOutOfRangeException(nameof(index));

            return index == 0 ? _first : _additional![index - 1];
        }
    }

    public void Add(ProfiledCall call)
    {
        if (_first is null)
        {
            _first = call;

            return;
        }

        (_additional ??= new List<ProfiledCall>(2)).Add(call);
    }

    /// <summary>
    /// Removing the inline first child moves the list's head into that slot, so index 0 stays
    /// filled while Count is above zero.
    /// </summary>
    public bool Remove(ProfiledCall call)
    {
        if (ReferenceEquals(_first, call))
        {
            if (_additional is null || _additional.Count == 0)
                _first = null;
            else
            {
                _first = _additional[0];
                _additional.RemoveAt(0);
            }

            return true;
        }

        return _additional is not null && _additional.Remove(call);
    }

    public int IndexOf(ProfiledCall call)
    {
        if (ReferenceEquals(_first, call))
            return 0;

        if (_additional is null)
            return -1;

        int index = _additional.IndexOf(call);

        return index < 0 ? -1 : index + 1;
    }

    /// <summary>
    /// Writes Count entries starting at index 0, so the destination must be at least that long.
    /// </summary>
    public void CopyTo(ProfiledCall[] destination)
    {
        if (_first is null)
            return;

        destination[0] = _first;
        _additional?.CopyTo(destination, 1);
    }
}
