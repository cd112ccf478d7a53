/*
 * Decodes the binary trace layout back into trace objects, reading every field in exactly the
 * order it was written. ReadHeader creates a TraceDetails or HttpTraceDetails from one header.
 * ReadBody then fills that trace's method, query, external call, exception and call lists.
 * ReadBody takes the list of traces because thread calls name their owning thread by its index in
 * that list, so those traces must be built before bodies are read. Counts and string lengths go
 * through CheckCount against the bytes left, so a corrupt count fails with InvalidDataException
 * before any loop or buffer is sized from it. Recursion in ReadVariable is bounded by a depth
 * limit.
 */
using System.Text;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary;

/// <summary>
/// Reads back what TraceDetailsWriter wrote (the layout is at the top of TraceDetailsWriter.cs).
/// Malformed data throws InvalidDataException, EndOfStreamException or the exceptions of the
/// conversions it feeds; DetailsBundle.Parse turns them into null.
/// </summary>
internal static class TraceDetailsReader
{
    /// <summary>
    /// Top-level variables start at depth 0, so levels 0 to 63 are read and a 65th nested level
    /// throws; malformed data therefore cannot recurse deep enough to overflow the stack.
    /// </summary>
    private const int MaximumVariableDepth = 64;

    public static TraceDetails ReadHeader(BinaryReader reader)
    {
        // The kind byte only chooses the concrete type: 0 gives TraceDetails and 1 gives
        // HttpTraceDetails, which later adds its HTTP fields.
        var kind = reader.ReadByte();
        var processId = reader.ReadInt32();
        var threadId = reader.ReadInt32();
        var sequenceNo = reader.ReadInt32();
        var apiKey = ReadString(reader);
        // FromBinary undoes the writer's ToBinary, restoring the DateTimeKind as well as the
        // ticks.
        var timestamp = DateTime.FromBinary(reader.ReadInt64());
        var trace = kind switch
        {
            0 => new TraceDetails(processId, threadId, sequenceNo, apiKey) { Timestamp = timestamp },
            1 => new HttpTraceDetails(processId, threadId, sequenceNo, apiKey) { Timestamp = timestamp },
            _ => throw new InvalidDataException("Unknown trace kind " + kind)
        };

        // Everything after construction must be read in WriteHeader's order; skipping or
        // reordering one read shifts every later field.
        trace.Frequency = reader.ReadInt64();
        trace.Duration = reader.ReadInt64();
        // Enum casts do not validate, so an unknown numeric value passes through as an undefined
        // enum value.
        trace.LanguageType = (LanguageType)reader.ReadInt32();
        // Only runtimes 1 and 2 are followed by a version string; for 0 nothing more is read.
        trace.RuntimeDetails = reader.ReadByte() switch
        {
            0 => null,
            1 => new DotNetCoreRuntimeDetails { RuntimeVersion = ReadVersion(reader) },
            2 => new DotNetFrameworkRuntimeDetails { RuntimeVersion = ReadVersion(reader) },
            var runtime => throw new InvalidDataException("Unknown runtime " + runtime)
        };
        trace.TerminationReason = (TerminationReason)reader.ReadInt32();
        trace.ThreadingStyle = (ThreadingStyle)reader.ReadInt32();
        trace.OperationId = reader.ReadUInt64();
        // Six booleans share one byte; for example 36 is 4 plus 32, so only Finalized and
        // IsPrimaryThread are set, and the two top bits are ignored.
        var flags = reader.ReadByte();
        trace.OperationIdConflict = (flags & 1) != 0;
        trace.Discard = (flags & 2) != 0;
        trace.Finalized = (flags & 4) != 0;
        trace.InTransaction = (flags & 8) != 0;
        trace.IsBackgroundOperation = (flags & 16) != 0;
        trace.IsPrimaryThread = (flags & 32) != 0;
        trace.ContextId = ReadString(reader);
        trace.UserId = ReadString(reader);
        trace.Version = ReadString(reader);
        trace.Tags = ReadTags(reader);
        trace.OwnerThreadId = reader.ReadInt32();
        // The HTTP fields follow OwnerThreadId only when the kind byte was 1.
        if (trace is HttpTraceDetails http)
        {
            http.Url = ReadString(reader);
            http.WildcardedUrl = ReadString(reader);
            http.Verb = ReadString(reader);
            http.StatusCode = reader.ReadInt32();
            http.Scheme = ReadString(reader);
            http.Host = ReadString(reader);
            http.Path = ReadString(reader);
            http.UrlWasBuiltFromHttpDetails = reader.ReadBoolean();
        }

        return trace;
    }

    /// <summary>
    /// Fills the trace's lists as they were written, ids included. Thread calls refer to their
    /// owning thread by its index in traces.
    /// </summary>
    public static void ReadBody(BinaryReader reader, TraceDetails trace, IReadOnlyList<ITraceDetails> traces)
    {
        // Each list is prefixed by a checked count, and records are added to the trace's existing
        // lists, so the trace should arrive with them empty.
        for (var i = ReadCount(reader); i > 0; i--)
        {
            var functionId = reader.ReadInt32();
            var className = ReadString(reader);
            var methodName = ReadString(reader);
            // Source is optional: a boolean comes first and the Int32 is read only when it is
            // true.
            trace.Methods.Add(new ProfiledMethodInfo
            {
                FunctionId = functionId,
                ClassName = className,
                MethodName = methodName,
                Source = reader.ReadBoolean() ? (MethodCallSource)reader.ReadInt32() : null
            });
        }

        for (var i = ReadCount(reader); i > 0; i--)
        {
            var queryId = reader.ReadInt32();
            trace.Queries.Add(new ProfiledQueryInfo
            {
                QueryId = queryId,
                Provider = ReadString(reader),
                Host = ReadString(reader),
                Database = ReadString(reader),
                CommandText = ReadString(reader),
                WildcardedCommandText = ReadString(reader),
                OriginatingCallId = reader.ReadInt32()
            });
        }

        for (var i = ReadCount(reader); i > 0; i--)
        {
            var callId = reader.ReadInt32();
            trace.ExternalCalls.Add(new ProfiledExternalCallInfo
            {
                CallId = callId,
                Url = ReadString(reader),
                WildcardedUrl = ReadString(reader),
                HttpVerb = ReadString(reader),
                StatusCode = reader.ReadInt32()
            });
        }

        for (var i = ReadCount(reader); i > 0; i--)
        {
            var exceptionId = reader.ReadInt32();
            trace.Exceptions.Add(new ProfiledExceptionDetails { ExceptionId = exceptionId, ClassName = ReadString(reader) });
        }

        for (var i = ReadCount(reader); i > 0; i--)
        {
            // Calls come after the four lookup lists, so any FunctionId, QueryId, CallId or
            // ExceptionId a call carries has already been read.
            trace.Calls.Add(ReadCall(reader, traces));
        }

        // The entry point id is the last field of a body; 0 means none, so SetEntryPoint is
        // skipped.
        var entryPointId = reader.ReadInt32();
        if (entryPointId != 0)
        {
            trace.SetEntryPoint(entryPointId, true);
        }
    }

    private static ProfiledCall ReadCall(BinaryReader reader, IReadOnlyList<ITraceDetails> traces)
    {
        // Every call kind shares this prefix, so it is read before the kind is known. The common
        // values are assigned after the switch has built the concrete type.
        var kind = reader.ReadByte();
        var id = reader.ReadInt32();
        var parentId = reader.ReadInt32();
        var timestamp = reader.ReadInt64();
        var duration = reader.ReadInt64();
        var durationExcludingChildren = reader.ReadInt64();
        var removed = reader.ReadBoolean();
        var tags = ReadTags(reader);
        // Each branch reads its own fields, then DurationExcludingChildren is set in that branch's
        // initializer.
        ProfiledCall call = kind switch
        {
            1 => ReadMethodCall(reader, durationExcludingChildren),
            2 => ReadThreadCall(reader, durationExcludingChildren, traces),
            3 => new ProfiledExceptionCall
            {
                DurationExcludingChildren = durationExcludingChildren,
                ExceptionId = reader.ReadInt32(),
                InstanceId = reader.ReadUInt64(),
                CorrelationId = ReadString(reader)
            },
            4 => new ProfiledQueryCall { DurationExcludingChildren = durationExcludingChildren, QueryId = reader.ReadInt32() },
            5 => new ProfiledExternalCall { DurationExcludingChildren = durationExcludingChildren, CallId = reader.ReadInt32() },
            _ => throw new InvalidDataException("Unknown call kind " + kind)
        };

        call.Id = id;
        call.ParentId = parentId;
        call.Timestamp = timestamp;
        call.Duration = duration;
        call.Removed = removed;
        call.Tags = tags;
        return call;
    }

    private static ProfiledMethodCall ReadMethodCall(BinaryReader reader, long durationExcludingChildren)
    {
        var functionId = reader.ReadInt32();
        var instanceId = reader.ReadUInt64();
        var hasOperationId = reader.ReadBoolean();
        List<VariableInfo> arguments = null;
        // -1 stands for a null argument list, while 0 gives an empty list; any other negative
        // count fails in CheckCount.
        var argumentCount = reader.ReadInt32();
        if (argumentCount != -1)
        {
            arguments = new List<VariableInfo>();
            for (var i = CheckCount(reader, argumentCount); i > 0; i--)
            {
                arguments.Add(ReadVariable(reader, 0));
            }
        }

        // Object initializers run in source order, so ReturnValue through ProcessingDuration are
        // read in the order the writer emits them.
        return new ProfiledMethodCall
        {
            DurationExcludingChildren = durationExcludingChildren,
            FunctionId = functionId,
            InstanceId = instanceId,
            HasOperationId = hasOperationId,
            Arguments = arguments,
            ReturnValue = ReadVariable(reader, 0),
            Source = (MethodCallSource)reader.ReadInt32(),
            IsTail = reader.ReadBoolean(),
            ErrorCount = reader.ReadInt32(),
            InstanceCount = reader.ReadInt32(),
            MinDuration = reader.ReadInt64(),
            MaxDuration = reader.ReadInt64(),
            ProcessingDuration = reader.ReadInt64()
        };
    }

    private static ProfiledThreadCall ReadThreadCall(BinaryReader reader, long durationExcludingChildren, IReadOnlyList<ITraceDetails> traces)
    {
        var executionContextId = reader.ReadUInt64();
        var callbackId = reader.ReadUInt64();
        var continuationId = reader.ReadUInt64();
        var completedTaskId = reader.ReadUInt64();
        var threadId = reader.ReadInt32();
        var sequenceNo = reader.ReadInt32();
        var threadingStyle = (ThreadingStyle)reader.ReadInt32();
        var sourceMethod = ReadString(reader);
        var durationToNextNeighbour = reader.ReadInt64();
        var correlatesWithASingleThread = reader.ReadBoolean();
        var matchedWithEntryPoint = reader.ReadBoolean();
        // The owner is an index into traces, or -1 for none. With three traces, -1 to 2 are
        // accepted and 3 throws.
        var owner = reader.ReadInt32();
        if (owner < -1 || owner >= traces.Count)
        {
            throw new InvalidDataException("Owning thread " + owner + " is not in the bundle");
        }

        return new ProfiledThreadCall
        {
            DurationExcludingChildren = durationExcludingChildren,
            ExecutionContextId = executionContextId,
            CallbackId = callbackId,
            ContinuationId = continuationId,
            CompletedTaskId = completedTaskId,
            ThreadId = threadId,
            SequenceNo = sequenceNo,
            ThreadingStyle = threadingStyle,
            SourceMethod = sourceMethod,
            DurationToNextNeighbour = durationToNextNeighbour,
            CorrelatesWithASingleThread = correlatesWithASingleThread,
            MatchedWithEntryPoint = matchedWithEntryPoint,
            OwningThread = owner < 0 ? null : traces[owner]
        };
    }

    private static VariableInfo ReadVariable(BinaryReader reader, int depth)
    {
        if (depth >= MaximumVariableDepth)
        {
            throw new InvalidDataException("Values nested too deep");
        }

        // A false presence flag stands for a null variable, and no other bytes follow it.
        if (!reader.ReadBoolean())
        {
            return null;
        }

        var name = ReadString(reader);
        var className = ReadString(reader);
        var type = (VariableType)reader.ReadInt32();
        var values = new List<object>();
        for (var i = ReadCount(reader); i > 0; i--)
        {
            // The tag fixes the type and width of the next value. Tag 7 recurses one level deeper.
            // The writer stores unlisted types as text under tag 6, so such values come back as
            // strings, not as their original type.
            var tag = reader.ReadByte();
            values.Add(tag switch
            {
                0 => null,
                1 => reader.ReadBoolean(),
                2 => reader.ReadByte(),
                3 => reader.ReadInt32(),
                4 => reader.ReadInt64(),
                5 => reader.ReadDouble(),
                6 => ReadString(reader),
                7 => ReadVariable(reader, depth + 1),
                8 => reader.ReadUInt64(),
                _ => throw new InvalidDataException("Unknown value tag " + tag)
            });
        }

        return new VariableInfo { Name = name, ClassName = className, Type = type, Values = values };
    }

    private static Version ReadVersion(BinaryReader reader)
    {
        var text = ReadString(reader);
        // Null text means no version was recorded; non-null text that does not parse makes
        // Version.Parse throw.
        return text == null ? null : Version.Parse(text);
    }

    public static TagCollection ReadTags(BinaryReader reader)
    {
        // -1 means a null collection, distinct from 0, which yields an empty one.
        var count = reader.ReadInt32();
        if (count == -1)
        {
            return null;
        }

        var tags = new TagCollection();
        for (var i = CheckCount(reader, count); i > 0; i--)
        {
            tags.Add(ReadString(reader));
        }

        return tags;
    }

    public static string ReadString(BinaryReader reader)
    {
        // Lengths are stored plus one so that 0 can mark null: a stored 0 gives -1 and returns
        // null, a stored 4 gives three UTF-8 bytes, and a stored 1 gives a zero-length string.
        var length = reader.Read7BitEncodedInt() - 1;
        if (length < 0)
        {
            return null;
        }

        // The length is checked first because ReadBytes would otherwise return a short array at
        // the end of the stream without failing.
        return Encoding.UTF8.GetString(reader.ReadBytes(CheckCount(reader, length)));
    }

    /// <summary>
    /// A count of records that each take at least one byte, so it can't exceed the bytes left.
    /// </summary>
    public static int ReadCount(BinaryReader reader) => CheckCount(reader, reader.ReadInt32());

    public static int CheckCount(BinaryReader reader, int count)
    {
        // The stream must report Length and Position. For example, with 10 bytes left, 10 passes
        // and 11 throws, as does any negative count.
        if (count < 0 || count > reader.BaseStream.Length - reader.BaseStream.Position)
        {
            throw new InvalidDataException("Count " + count + " exceeds the data");
        }

        return count;
    }
}
