using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Transformers;
using Mindscape.Elrolix.Agent.Transformers.AspNetCore.HttpDetails;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Binary.Tuples;

namespace Elrolix.Agent.Core.Transformers.Services;

/// <summary>
/// Replaces an HttpClient call in the trace with a timed external-call record carrying the request
/// URL, removing the initiating HttpClient method call.
/// </summary>
public class ExtractHttpClientExternalCalls: ITraceTransformer
{
    private const string ExtractHttpClientExternalCalls_ProcessedInstanceIdsKey = "ExtractHttpClientExternalCalls_ProcessedInstanceIds";
    private readonly ILogger? _logger;

    public ExtractHttpClientExternalCalls(ILogger? logger = null)
    {
        _logger = logger;
    }
    
    /// <summary>
    /// Matches either the HttpClient request-preparation method or
    /// HttpRequestMessage.InitializeValues; &amp;&amp; binds tighter than ||, so each class and
    /// method name pair is checked together.
    /// </summary>
    public bool Handles(MethodPair method)
    {
        // PrepareRequestMessage accepts three parameters but we only need the first one.
        return method.MethodInfo.ClassName == WellKnownHttpRelatedNames.HttpClientClassName && 
               method.MethodInfo.MethodName == WellKnownHttpRelatedNames.HttpClientPrepareRequestMessageMethodName ||
               method.MethodInfo.ClassName == "System.Net.Http.HttpRequestMessage" && 
               method.MethodInfo.MethodName == "InitializeValues";
    }

    private static readonly HashSet<string> KnownHttpClientMethods = new HashSet<string>
    {
        "DeleteAsync",
        "GetAsync",
        "GetByteArrayAsync",
        "GetStreamAsync",
        "GetStringAsync",
        "PostAsync",
        "PutAsync",
        "SendAsync",
    };

    public void Transform(MethodPair method, ITransformerContext context)
    {
        // Verify that we in fact have the url argument
        if (method.Call.Arguments == null || 
            method.Call.Arguments.Count == 0 || 
            method.Call.Arguments[0].Values is null)
        {
            return;
        }
        
        // Walk up the tree to find a method which actually defines that we are trying to
        // do a HttpClient call. Will take this one and add that we have completed external
        // call to the appropriate trace leafs.
        List<MethodPair> calls = context.GetAncestors(method).ToList();
        // Ancestors are walked and the last matching HttpClient method is taken, so of several
        // nested known methods (for example GetAsync calling SendAsync) the one at the end of the
        // ancestor list wins.
        MethodPair? initiator = calls.LastOrDefault(x => KnownHttpClientMethods.Contains(x.MethodInfo.MethodName) && x.MethodInfo.ClassName == WellKnownHttpRelatedNames.HttpClientClassName);
        
        // None found, then we can't process this request properly
        if (initiator == null)
        {
            _logger?.Log("Unable to find a known method that starts HttpClient request. Review part of the trace for HttpClient call and update the known methods collection.");
            return;
        }
        
        // Check for processed call, otherwise call can be processed twice because async methods are duplicated within
        // trace after cut.
        HashSet<ulong>? processedInstanceIds = context.ProcessingContext.StateMediator?
            .Get<HashSet<ulong>>(context.ProcessingContext.Bundle.Key, ExtractHttpClientExternalCalls_ProcessedInstanceIdsKey);
        // The set is kept per bundle key in the state mediator so that duplicates across separate
        // transforms of the same bundle are still seen; if there is no mediator the set lives only
        // for this call and gives no protection.
        if (processedInstanceIds == null)
        {
            processedInstanceIds = new HashSet<ulong>();
            context.ProcessingContext.StateMediator?.Set(context.ProcessingContext.Bundle.Key, ExtractHttpClientExternalCalls_ProcessedInstanceIdsKey, processedInstanceIds);
        }
        
        // Already processed
        if (processedInstanceIds.Contains(initiator.Call.InstanceId))
        {
            return;
        }
        
        // Add processed call
        processedInstanceIds.Add(initiator.Call.InstanceId);

        // Take URL
        string? uriString = GetUriString(method.Call);
        if (string.IsNullOrEmpty(uriString))
        {
            // No url found, skip
            return;
        }
        
        // Add external call
        ProfiledExternalCallInfo externalCallInfo = new ProfiledExternalCallInfo
        {
            Url = uriString,
        };
        // The info record is added first so its CallId can be copied into the external call below.
        context.Trace.Add(externalCallInfo);
        
        // Create new external call
        // - Find its duration (which will deducted from duration of the initiator)
        // - Find its timestamp
        
        long duration;

        // A state-machine MoveNext child marks where the async request really finished; when none
        // is found, the latest end time of any descendant is used instead.
        MethodPair? stateMachineChildCall = LocateStateMachineChild(initiator, context);
        if (stateMachineChildCall != null)
        {
            // Duration runs from the initiator start to the child's end, e.g. initiator at 1000,
            // child at 1400 lasting 250 gives 650.
            duration = stateMachineChildCall.Call.Timestamp -
                       initiator.Call.Timestamp + stateMachineChildCall.Call.Duration;
        }
        else
        {
            long latestTimestamp = DetermineLatestTimestamp(initiator.Call, context);
            duration = latestTimestamp - initiator.Call.Timestamp;
        }

        // Replace initiator method call with the external call
        ProfiledExternalCall externalCall = new ProfiledExternalCall
        {
            CallId = externalCallInfo.CallId,
            ParentId = initiator.Call.ParentId,
            Timestamp = initiator.Call.Timestamp,
            Duration = duration,
        };
        // The external call takes the initiator's parent and start time, so it sits in the tree
        // where the initiator was.
        context.Trace.Add(externalCall);
        
        // Removing the initiator last keeps its Id and timestamps readable for all the lookups
        // above.
        context.Trace.Remove(initiator.Call);
    }

    /// <summary>
    /// Method makes some guesses regarding where to find the end of call (for example if initiator async method is still running at the end of the trace)
    /// </summary>
    /// <param name="call"></param>
    /// <param name="context"></param>
    /// <returns></returns>
    private static long DetermineLatestTimestamp(ProfiledCall call, ITransformerContext context)
    {
        // Starts from the call's own end time, so a call with no children returns timestamp +
        // duration.
        long latestTimestamp = call.Timestamp + call.Duration;
        
        // Now, look through all children
        var methods = context.GetByParentId(call.Id);
        if (methods == null)
        {
            // No children
            return latestTimestamp;
        }
        
        foreach (var childMethod in methods)
        {
            // Recurses through the whole subtree, so a child still running past the parent's
            // recorded end extends the result.
            latestTimestamp = Math.Max(latestTimestamp, DetermineLatestTimestamp(childMethod.Call, context));
        }
        
        return latestTimestamp;
    }

    /// <summary>
    /// Depth-first search: a match deeper in the subtree is returned before any match among the
    /// direct children; among direct children the last matching one wins.
    /// </summary>
    private static MethodPair? LocateStateMachineChild(MethodPair? parent, ITransformerContext context)
    {
        // Calls with Id 0 or below, or a missing parent, are treated as having no children.
        if (parent?.Call is not { Id: > 0 } || context == null)
        {
            return null;
        }

        List<ProfiledCall>? children = context.GetAllByParentId(parent.Call.Id);
        if (children == null)
        {
            return null;
        }
        
        // Need to find the
        // HttpClient:<FollowRedirectAsync>d__21.MoveNext -- that will call us into the sent data. 
        //                                                   The problem here is that trace may actually 
        //                                                   cut process
        //                                                   async calls. If yes, well than we are in trouble.
        // HttpContent:<LoadIntoBufferAsync>d__37.MoveNext

        MethodPair? foundChildMethodPair = null;
        
        foreach (var child in children)
        {
            MethodPair? childMethodPair = context.GetById(child.Id);

            if (childMethodPair == null)
            {
                continue;
            }
            
            MethodPair? result = LocateStateMachineChild(childMethodPair, context);
            if (result != null)
            {
                return result;
            }
            
            if (childMethodPair.MethodInfo.ClassName.Contains("HttpClient+<") && 
                childMethodPair.MethodInfo.MethodName == "MoveNext")
            {
                foundChildMethodPair = childMethodPair;
            }
        }

        return foundChildMethodPair;
    }

    private static string? GetUriString(ProfiledMethodCall call)
    {
        if (call.Arguments[0].Values.Count == 0)
        {
            // no url, share call as-is
            return null;
        }

        // The first argument value must itself be a VariableInfo with at least one value; only a
        // string there is taken as the URL.
        if (call.Arguments[0].Values[0] is not VariableInfo { Values.Count: > 0 } valuesToCheck)
        {
            return null;
        }
        
        if (valuesToCheck.Values[0] is string urlString)
        {
            return urlString;
        }
        
        return null;
    }
}
