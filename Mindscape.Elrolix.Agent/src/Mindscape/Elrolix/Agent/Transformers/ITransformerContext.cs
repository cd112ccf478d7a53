/*
 * Defines how transformers query the method pairs and calls of one trace, by id, instance, class
 * or parent. GetAllReadOnly and CopyAllByParentId are default implementations built on GetAll and
 * Trace.Calls.
 */
using System;
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;
using Mindscape.Elrolix.Agent.Trace.PostProcess;

namespace Mindscape.Elrolix.Agent.Transformers;

public interface ITransformerContext
{
    ITraceDetails Trace { get; }
    PostProcessingBundleContext ProcessingContext { get; }
    List<MethodPair> GetAll();
    IReadOnlyList<MethodPair> GetAllReadOnly()
        => GetAll();
    MethodPair GetById(Int64 id);
    List<MethodPair> GetByInstanceId(ulong instanceId);
    List<MethodPair> GetByClassName(string className);
    List<MethodPair> GetByParentId(int parentId);
    List<ProfiledCall> GetAllByParentId(int parentId);

    /// <summary>
    /// Copies matching calls in trace order and returns the count; with three matches a buffer of
    /// three returns 3, while a buffer of two is filled and then throws on the third match.
    /// </summary>
    int CopyAllByParentId(int parentId, ProfiledCall[] destination)
    {
        var copied = 0;
        foreach (var call in Trace.Calls)
        {
            if (call.ParentId != parentId) continue;
            if (copied == destination.Length)
            {
                throw new ArgumentException("The destination is too small for the matching calls.", nameof(destination));
            }

            destination[copied++] = call;
        }

        return copied;
    }
    
    IEnumerable<MethodPair> GetAncestors(MethodPair call);
}
