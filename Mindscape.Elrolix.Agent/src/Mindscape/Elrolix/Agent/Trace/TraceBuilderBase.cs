/*
 * Turns profiler commands for one process into trace details objects and queues finished traces as
 * bundles for a consumer to collect. Each Append call first lets the derived builder ensure there
 * is a current trace. It then resolves method info through a local index, backed by an optional
 * shared cache, and passes the command to the matching abstract Apply overload. Derived builders
 * call Complete when a trace ends; Complete prunes calls outside the trace's operation, skips
 * discardable traces, enriches the bundle from the configuration provider and queues it under a
 * lock. Consumers drain the queue by swapping in a fresh list, and a volatile count lets them
 * check for pending work without locking.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Model.Binary;
using Mindscape.Elrolix.Agent.Model.Extensions;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.Agent.Services;
using Mindscape.Elrolix.Agent.Trace.Cache;

namespace Mindscape.Elrolix.Agent.Trace;

public abstract class TraceBuilderBase<T> : ITraceBuilder where T : TraceDetails
{
    /// <summary>
    /// Mirrors _completedBundles.Count and is written with Volatile.Write while the lock is held,
    /// so HasCompletedBundles and TryTakeCompletedBundles can test for work without taking the
    /// lock.
    /// </summary>
    int _completedBundleCount;
    IMethodInfoCache _methodCache;
    /// <summary>
    /// Maps function ids to method info for this builder only. It is filled by method info
    /// commands, or lazily from the shared cache when a begin-call command arrives.
    /// </summary>
    private readonly BuilderMethodInfoIndex _methods = new BuilderMethodInfoIndex();
    List<DetailsBundle> _completedBundles = new();
    /// <summary>
    /// Guards both the contents of _completedBundles and the swap of its reference when a consumer
    /// drains the list.
    /// </summary>
    private readonly object _completedBundlesLock = new();
    protected object _finalizationLock = new();
    private readonly IProcessConfigurationProvider _configurationProvider;

    public abstract ITraceDetails[] CurrentTraces { get; }
    public abstract List<TraceDetails> Threads { get; }

    protected abstract void EnsureCurrentTrace(CommandBase command);

    public abstract void TerminateThread(int threadId, TerminationReason terminationReason, long timestamp);
    public abstract void FinalizeThread(int threadId, bool forced);
    public abstract void FinalizeAll();
    public abstract bool DiscardCurrentTrace();
    public abstract void BeginTransaction(BeginTransactionCommand command);
    public abstract void EndTransaction(EndTransactionCommand command);

    public TraceBuilderBase(IProcessConfigurationProvider configurationProvider, long uniqueKey, int processId)
    {
        _configurationProvider = configurationProvider;
        UniqueKey = uniqueKey;
        // The text form is computed once here, and both key properties have private setters, so
        // the two values cannot drift apart.
        UniqueKeyAsText = uniqueKey.ToString();
        ProcessId = processId;
    }

    public int ProcessId { get; protected set; }
    public long UniqueKey { get; private set; }
    public string UniqueKeyAsText { get; private set; }
    public bool Finalized { get; protected set; }

    /// <summary>
    /// Keeps the first nonzero operation id it sees; commands with id 0 are ignored. Example: a
    /// trace with id 0 given command id 7 takes 7. A later command with 9 sets OperationIdConflict
    /// and leaves 7 in place, and IsolateOperationOwnedCalls then skips pruning for that trace.
    /// </summary>
    protected static void ApplyOperationId(ITraceDetails trace, BeginCallCommand command)
    {
        if (trace == null || command == null || command.OperationId == 0)
        {
            return;
        }

        if (trace.OperationId == 0)
        {
            trace.OperationId = command.OperationId;
        }
        else if (trace.OperationId != command.OperationId)
        {
            trace.OperationIdConflict = true;
        }
    }

    public event EventHandler<ITraceDetails> TraceStarted;

    public bool HasMethodCache => _methodCache != null;

    /// <summary>
    /// The cache is shared by reference and consulted by both Append paths; it can be attached at
    /// any time, and until then lookups use only the local index.
    /// </summary>
    public void AttachCache(IMethodInfoCache cache)
    {
        _methodCache = cache;
    }

    /// <summary>
    /// A lock-free read, so the result may be stale by the time the caller acts on it;
    /// TryTakeCompletedBundles rechecks the count under the lock.
    /// </summary>
    public bool HasCompletedBundles => Volatile.Read(ref _completedBundleCount) > 0;

    /// <summary>
    /// A function id missing from the local index is filled from the shared cache, if one is
    /// attached. A null result is not stored, so the method still reaches Apply as null and a later
    /// method info command can still register it.
    /// </summary>
    public void Append(BeginCallCommand command)
    {
        EnsureCurrentTrace(command);
        _methods.TryGetValue(command.FunctionId, out var methodInfo);

        if (methodInfo == null && _methodCache != null)
        {
            methodInfo = _methodCache.GetById(command.FunctionId);
            if (methodInfo != null)
            {
                _methods[command.FunctionId] = methodInfo;
            }
        }

        Apply(command, methodInfo);
    }

    public void Append(EndCallCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public void Append(ExceptionRaisedCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public void Append(ExceptionRaisedWithDetailsCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public void Append(UnwindCallCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public void Append(HttpIncomingRequestInformationCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public void Append(HttpOutgoingRequestInformationCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public void Append(SqlInformationCommand command)
    {
        EnsureCurrentTrace(command);
        Apply(command);
    }

    public virtual void Append(MethodInfoCommand command)
    {
        Append(command, null);
    }

    /// <summary>
    /// A MethodInfo2Command is passed to the private MethodInfoCommand overload, so it derives from
    /// MethodInfoCommand; its only extra input here is Source.
    /// </summary>
    public virtual void Append(MethodInfo2Command command)
    {
        Append(command, command.Source);
    }

    /// <summary>
    /// Registers a function id only the first time this builder sees it; later commands for the
    /// same id are ignored even if their names differ. A cached entry is reused only when both its
    /// class and method names match the command, and then it keeps its own Source. Otherwise a new
    /// entry is built from the command and added to the shared cache.
    /// </summary>
    private void Append(MethodInfoCommand command, MethodCallSource? source)
    {
        if (!_methods.ContainsKey(command.FunctionId))
        {
            ProfiledMethodInfo methodInfo = null;

            if (_methodCache != null)
            {
                methodInfo = _methodCache.GetById(command.FunctionId);

                if (methodInfo != null)
                {
                    // A name mismatch means the cached entry does not describe the method this
                    // command announces, so it is replaced with an entry built from the command.
                    if (methodInfo.ClassName != command.ClassName || methodInfo.MethodName != command.MethodName)
                    {
                        methodInfo = null;
                    }
                }
            }

            if (methodInfo == null)
            {
                methodInfo = new ProfiledMethodInfo
                {
                    FunctionId = command.FunctionId,
                    ClassName = command.ClassName,
                    MethodName = command.MethodName,
                    Source = source
                };

                // Adding the entry here lets later Append(BeginCallCommand) lookups, from any
                // builder sharing this cache, resolve this id without another method info command.
                _methodCache?.Add(methodInfo);
            }

            _methods.Add(command.FunctionId, methodInfo);
            // Called for both new and reused entries; the base implementation does nothing.
            MethodAdded(methodInfo);
        }
    }

    protected virtual void MethodAdded(ProfiledMethodInfo methodInfo)
    {
    }

    protected abstract void Apply(BeginCallCommand command, ProfiledMethodInfo method);
    protected abstract void Apply(EndCallCommand command);
    protected abstract void Apply(ExceptionRaisedCommand command);
    protected abstract void Apply(ExceptionRaisedWithDetailsCommand command);
    protected abstract void Apply(UnwindCallCommand command);
    protected abstract void Apply(HttpIncomingRequestInformationCommand command);
    protected abstract void Apply(HttpOutgoingRequestInformationCommand command);
    protected abstract void Apply(SqlInformationCommand command);

    protected void Complete(ITraceDetails trace)
    {
        // Pruning runs before the discard check, so ShouldBeDiscarded sees the trace as it would
        // be sent.
        IsolateOperationOwnedCalls(trace);

        if (trace.ShouldBeDiscarded())
        {
            return;
        }

        lock (_completedBundlesLock)
        {
            var bundle = new DetailsBundle(trace);

            bundle.ProcessType = _configurationProvider.GetProcessTypeById(trace.ProcessId);

            var metadata = _configurationProvider.GetMetadataById(trace.ProcessId);
            // Metadata is attached only when it is non-null and has at least one entry; otherwise
            // the bundle keeps its default.
            if (metadata is { Count: > 0 })
            {
                bundle.Metadata = metadata;
            }

            trace.LanguageType = _configurationProvider.GetLanguageTypeById(trace.ProcessId);

            if (trace.LanguageType == LanguageType.DotNetCore)
            {
                var runtimeDetails = _configurationProvider.GetRuntimeDetailsById(trace.ProcessId);
                if (!string.IsNullOrEmpty(runtimeDetails))
                {
                    try
                    {
                        // Only the text before the first hyphen is parsed. For example,
                        // "6.0.5-preview" becomes "6.0.5", and a string with no hyphen is parsed
                        // whole. If parsing fails, RuntimeDetails is left unset.
                        var separatorIndex = runtimeDetails.IndexOf("-", StringComparison.Ordinal);
                        if (separatorIndex < 0)
                        {
                            separatorIndex = runtimeDetails.Length;
                        }
                        if (Version.TryParse(runtimeDetails.AsSpan(0, separatorIndex), out var version))
                        {
                            trace.RuntimeDetails = new DotNetCoreRuntimeDetails
                            {
                                RuntimeVersion = version
                            };
                        }
                    }
                    catch (System.FormatException)
                    {
                    }
                }
            }

            _completedBundles.Add(bundle);
            // The count is published only after the Add, and both happen under the lock, so a
            // reader that sees a nonzero count finds the bundle once it takes the lock.
            Volatile.Write(ref _completedBundleCount, _completedBundles.Count);
        }
    }

    /// <summary>
    /// For a primary trace plus its secondary thread traces: every trace is pruned, but only the
    /// primary decides whether the bundle is discarded. Unlike the single-trace overload, no
    /// runtime details are set here.
    /// </summary>
    protected void Complete(ITraceDetails primary, List<ITraceDetails> threads)
    {
        IsolateOperationOwnedCalls(primary);
        for (var i = 0; i < threads.Count; i++)
        {
            IsolateOperationOwnedCalls(threads[i]);
        }

        if (primary.ShouldBeDiscarded())
        {
            return;
        }

        // Builds a new list, so the caller's list is not modified; secondary threads left with no
        // calls after pruning are dropped from the bundle.
        threads = threads.Where(t => t.Calls.Count > 0).ToList();

        lock (_completedBundlesLock)
        {
            var bundle = new DetailsBundle(primary, threads);

            bundle.ProcessType = _configurationProvider.GetProcessTypeById(primary.ProcessId);

            var metadata = _configurationProvider.GetMetadataById(primary.ProcessId);
            if (metadata is { Count: > 0 })
            {
                bundle.Metadata = metadata;
            }

            primary.LanguageType = _configurationProvider.GetLanguageTypeById(primary.ProcessId);
            // Each secondary thread takes the primary's language type rather than looking up its
            // own.
            threads.ForEach(t => t.LanguageType = primary.LanguageType);

            _completedBundles.Add(bundle);
            Volatile.Write(ref _completedBundleCount, _completedBundles.Count);
        }
    }

    private static void IsolateOperationOwnedCalls(ITraceDetails trace)
    {
        // No pruning is done without an operation id, when ids conflicted, or when there are no
        // calls.
        if (trace == null || trace.OperationId == 0 || trace.OperationIdConflict || trace.Calls == null || trace.Calls.Count == 0)
        {
            return;
        }

        var hasUnownedCall = false;
        for (var i = 0; i < trace.Calls.Count; i++)
        {
            if (!IsOperationOwnedCall(trace, trace.Calls[i]))
            {
                hasUnownedCall = true;
                break;
            }
        }

        // If every call is owned, the trace is left untouched, and so are its entry point and its
        // definition lists.
        if (!hasUnownedCall)
        {
            return;
        }

        // The calls are copied to an array because Remove changes trace.Calls. Ownership is
        // decided for every call before any removal, so each decision walks the unmodified parent
        // chain, whatever order the removals happen in.
        var calls = trace.Calls.ToArray();
        var ownedCalls = new bool[calls.Length];
        for (var i = 0; i < calls.Length; i++)
        {
            ownedCalls[i] = IsOperationOwnedCall(trace, calls[i]);
        }

        for (var i = 0; i < calls.Length; i++)
        {
            if (!ownedCalls[i])
            {
                trace.Remove(calls[i]);
            }
        }

        trace.CleanRemovedCalls();

        // One set is reused for four kinds of ids and cleared between passes. Each pass drops the
        // method, query, external call or exception definitions that no remaining call references.
        var retainedMethodIds = new HashSet<int>();
        foreach (var call in trace.Calls.OfType<ProfiledMethodCall>())
        {
            retainedMethodIds.Add(call.FunctionId);
        }
        trace.Methods.RemoveAll(method => !retainedMethodIds.Contains(method.FunctionId));

        retainedMethodIds.Clear();
        foreach (var call in trace.Calls.OfType<ProfiledQueryCall>())
        {
            retainedMethodIds.Add(call.QueryId);
        }
        trace.Queries.RemoveAll(query => !retainedMethodIds.Contains(query.QueryId));

        retainedMethodIds.Clear();
        foreach (var call in trace.Calls.OfType<ProfiledExternalCall>())
        {
            retainedMethodIds.Add(call.CallId);
        }
        trace.ExternalCalls.RemoveAll(call => !retainedMethodIds.Contains(call.CallId));

        retainedMethodIds.Clear();
        foreach (var call in trace.Calls.OfType<ProfiledExceptionCall>())
        {
            retainedMethodIds.Add(call.ExceptionId);
        }
        trace.Exceptions.RemoveAll(exception => !retainedMethodIds.Contains(exception.ExceptionId));

        // The first remaining method call that carries an operation id becomes the entry point; if
        // none does, the entry point is left as it was.
        var entryMethod = trace.Calls.OfType<ProfiledMethodCall>().FirstOrDefault(call => call.HasOperationId);
        if (entryMethod != null)
        {
            trace.SetEntryPoint(entryMethod.Id, true);
        }
    }

    /// <summary>
    /// A method call is owned if it carries an operation id itself. Any other call, such as a
    /// query, external call or exception, takes its ownership from its nearest ancestor method
    /// call, found by following ParentId. Example: a query under a lookup frame that has no
    /// operation id counts as unowned, even if a higher method has one. A missing parent, or a
    /// chain that reaches a ParentId of zero or less, counts as unowned.
    /// </summary>
    private static bool IsOperationOwnedCall(ITraceDetails trace, ProfiledCall call)
    {
        if (call is ProfiledMethodCall methodCall)
        {
            return methodCall.HasOperationId;
        }

        var parentId = call.ParentId;
        while (parentId > 0)
        {
            var parentCall = trace.GetCallById(parentId);
            if (parentCall == null)
            {
                return false;
            }

            if (parentCall is ProfiledMethodCall parentMethodCall)
            {
                return parentMethodCall.HasOperationId;
            }

            parentId = parentCall.ParentId;
        }

        return false;
    }

    /// <summary>
    /// Always returns the list that was current, which may be empty, and leaves a new empty list
    /// behind; the caller then owns the returned list outright.
    /// </summary>
    public List<DetailsBundle> GetCompletedBundles()
    {
        List<DetailsBundle> bundles;

        lock (_completedBundlesLock)
        {
            bundles = _completedBundles;
            _completedBundles = new List<DetailsBundle>();
            Volatile.Write(ref _completedBundleCount, 0);
        }

        return bundles;
    }

    public bool TryTakeCompletedBundles(out List<DetailsBundle> bundles)
    {
        // Fast path without the lock. The count is checked again under the lock because another
        // consumer may have drained the list in between.
        if (Volatile.Read(ref _completedBundleCount) == 0)
        {
            bundles = null;
            return false;
        }

        lock (_completedBundlesLock)
        {
            if (_completedBundles.Count == 0)
            {
                bundles = null;
                return false;
            }

            bundles = _completedBundles;
            _completedBundles = new List<DetailsBundle>();
            Volatile.Write(ref _completedBundleCount, 0);
            return true;
        }
    }

    /// <summary>
    /// The API key comes from the argument if it is non-empty, otherwise from the provider's
    /// per-process key, otherwise from the process configuration. If all three are missing,
    /// default(T) is returned and TraceStarted is not raised. The two known types are constructed
    /// directly. Any other T is built through Activator, so it needs a public constructor taking
    /// (int processId, int threadId, int sequenceNo, string apiKey).
    /// </summary>
    protected T CreateDetailInstance(int threadId, int sequenceNo, string apiKey = null)
    {
        T value;

        if (string.IsNullOrEmpty(apiKey))
        {
            // Get API key for this process
            var foundApiKey = _configurationProvider.GetApiKeyByProcessId(ProcessId);
            if (!string.IsNullOrEmpty(foundApiKey))
            {
                apiKey = foundApiKey;
            }
            else
            {
                var configuration = _configurationProvider.GetConfigurationForProcess(ProcessId);

                if (configuration?.ApiKey == null)
                {
                    return default(T);
                }

                apiKey = configuration.ApiKey;
            }
        }

        if (typeof(T) == typeof(HttpTraceDetails))
        {
            value = (T)(object)new HttpTraceDetails(ProcessId, threadId, sequenceNo, apiKey);
        }
        else if (typeof(T) == typeof(TraceDetails))
        {
            value = (T)(object)new TraceDetails(ProcessId, threadId, sequenceNo, apiKey);
        }
        else
        {
            value = Activator.CreateInstance(typeof(T), ProcessId, threadId, sequenceNo, apiKey) as T;
        }

        OnTraceStarted(value);

        return value;
    }

    /// <summary>
    /// Skips null so that the failed creation in CreateDetailInstance raises no event.
    /// </summary>
    protected void OnTraceStarted(ITraceDetails instance)
    {
        if (instance == null)
        {
            return;
        }

        TraceStarted?.Invoke(this, instance);
    }

    /// <summary>
    /// Looks up the method call that is the parent of the top frame. If functionId matches that
    /// parent's function, the top frame is popped at timestamp, leaving the parent on top; in every
    /// other case the trace is unchanged.
    /// </summary>
    protected void ApplyLegacyExceptionSearch(ITraceDetails trace, int functionId, long timestamp)
    {
        var currentFrame = trace.Peek();

        if (currentFrame != null && currentFrame.ParentId > 0)
        {
            var parentMethod = trace.Calls.OfType<ProfiledMethodCall>().SingleOrDefault(c => c.Id == currentFrame.ParentId);

            if (parentMethod != null)
            {
                if (functionId == parentMethod.FunctionId)
                {
                    trace.Pop(currentFrame.FunctionId, false, timestamp);
                }
            }
        }
    }

    /// <summary>
    /// An exception object id already present in the trace is treated as a repeated event and
    /// ignored. With no current frame the exception is dropped. Otherwise the frame's ErrorCount
    /// rises and a call with ExceptionId -1 is added, linked to no exception details record.
    /// </summary>
    protected void AttachException(ITraceDetails trace, ExceptionRaisedCommand command)
    {
        var objectId = command.ObjectId;

        if (trace.HasCallWithInstanceId(objectId))
        {
            //duplicate event
            return;
        }

        ProfiledMethodCall currentFrame = trace.Peek();
        if (currentFrame != null)
        {
            currentFrame.ErrorCount++;
            trace.Add(new ProfiledExceptionCall
            {
                InstanceId = objectId,
                ParentId = currentFrame.Id,
                Timestamp = command.Timestamp,
                ExceptionId = -1
            });
        }
    }

    /// <summary>
    /// Exception details are shared per class name within a trace: the first exception of a class
    /// creates the record, and later ones reuse its ExceptionId. Like the other attach helpers, it
    /// records nothing when no frame is current.
    /// </summary>
    protected void AttachException(ITraceDetails trace, ExceptionRaisedWithDetailsCommand command)
    {
        ProfiledMethodCall currentFrame = trace.Peek();

        if (currentFrame != null)
        {
            currentFrame.ErrorCount++;
            var exceptionDetails = trace.Exceptions.SingleOrDefault(e => e.ClassName == command.ClassName);

            if (exceptionDetails == null)
            {
                exceptionDetails = new ProfiledExceptionDetails
                {
                    ClassName = command.ClassName
                };

                trace.Add(exceptionDetails);
            }

            trace.Add(new ProfiledExceptionCall
            {
                InstanceId = command.ObjectId,
                ParentId = currentFrame.Id,
                Timestamp = command.Timestamp,
                CorrelationId = command.CorrelationId,
                ExceptionId = exceptionDetails.ExceptionId
            });
        }
    }

    protected void UpdateHttpInformation(HttpTraceDetails httpTrace, HttpIncomingRequestInformationCommand httpInformation)
    {
        httpTrace.Url = httpInformation.Url;
        httpTrace.Verb = httpInformation.HttpVerb;
        // The status code is cast to int; all four fields are overwritten on every call, so the
        // last command received wins.
        httpTrace.StatusCode = (int)(httpInformation.StatusCode);
        httpTrace.Duration = httpInformation.Duration;
    }

    protected void AttachHttpInformation(ITraceDetails trace, HttpOutgoingRequestInformationCommand httpInformation)
    {
        ProfiledMethodCall currentFrame = trace.Peek();
        if (currentFrame != null)
        {
            var info = new ProfiledExternalCallInfo 
            { 
                Url = httpInformation.Url, 
                HttpVerb = httpInformation.HttpVerb,
                StatusCode = httpInformation.StatusCode
            };
            // The info is added to the trace before the call is built, and the call then reads
            // info.CallId to link the two; AttachSqlInformation follows the same order with
            // QueryId.
            trace.Add(info);
            
            var call = new ProfiledExternalCall
            {
                CallId = info.CallId,
                ParentId = currentFrame.Id,
                Timestamp = httpInformation.Timestamp,
                Duration = httpInformation.Duration
            };
            trace.Add(call);
        }
    }

    protected void AttachSqlInformation(ITraceDetails trace, SqlInformationCommand sqlInformation)
    {
        ProfiledMethodCall currentFrame = trace.Peek();
        if (currentFrame != null)
        {
            var info = new ProfiledQueryInfo
            {
                Provider = sqlInformation.DataProvider,
                Host = sqlInformation.Host,
                Database = sqlInformation.Database,
                CommandText = sqlInformation.Query
            };
            trace.Add(info);

            var call = new ProfiledQueryCall
            {
                QueryId = info.QueryId,
                ParentId = currentFrame.Id,
                Timestamp = sqlInformation.Timestamp,
                Duration = sqlInformation.Duration
            };
            trace.Add(call);
        }
    }

    /// <summary>
    /// A trace that is already a ghost is returned unchanged. Otherwise the ghost is built from the
    /// trace before the trace is modified. The original then gets the termination reason and has
    /// every frame popped at timestamp, and the ghost is returned. Frames are popped from a copy of
    /// the call stack because Pop changes the live stack. The cast assumes the trace is a
    /// TraceDetails.
    /// </summary>
    protected ITraceDetails TerminateAndConvertToGhost(ITraceDetails traceDetails, TerminationReason terminationReason,
        long timestamp)
    {
        if (traceDetails is GhostTraceDetails)
        {
            return traceDetails;
        }

        var ghost = new GhostTraceDetails(traceDetails);

        traceDetails.TerminationReason = terminationReason;

        var callStack = ((TraceDetails)traceDetails).CopyCallStack();

        foreach (var call in callStack)
        {
            traceDetails.Pop(call.FunctionId, false, timestamp);
        }

        return ghost;
    }
}
