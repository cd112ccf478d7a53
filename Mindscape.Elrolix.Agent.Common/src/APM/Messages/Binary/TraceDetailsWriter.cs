using System.Globalization;
using System.Text;
using Mindscape.Elrolix.Agent.Model.Binary;

namespace Mindscape.Elrolix.APM.Messages.Binary;

// Binary form of traces, shared by DetailsBundle.ToBytes/Parse and the *.fragment debug dumps.
// Integers are little-endian; the format version is 10.
//
// Bundle:   4 bytes "NBDL", Byte version, Int32 ProcessType, Metadata, Byte 1 when there is a primary
//           trace, Int32 thread trace count, the Header of every trace (primary first), then the Body
//           of every trace in the same order; the data ends with the last body.
// Fragment: Int32 version, Header, Body (one trace).
// Metadata: Int32 count (-1 = null), then String key, String value x count.
// Header:   Byte kind (0 TraceDetails, 1 HttpTraceDetails), Int32 ProcessId, ThreadId, SequenceNo,
//           String ApiKey, Int64 Timestamp (DateTime.ToBinary), Int64 Frequency, Int64 Duration,
//           Int32 LanguageType, Byte runtime (0 none, 1 .NET Core, 2 .NET Framework) [String version],
//           Int32 TerminationReason, Int32 ThreadingStyle, UInt64 OperationId, Byte flags (1 OperationIdConflict,
//           2 Discard, 4 Finalized, 8 InTransaction, 16 IsBackgroundOperation, 32 IsPrimaryThread),
//           String ContextId, UserId, Version, Tags, Int32 OwnerThreadId,
//           then for kind 1: String Url, WildcardedUrl, Verb, Int32 StatusCode, String Scheme, Host, Path,
//           Bool UrlWasBuiltFromHttpDetails.
// Body:     Int32 count + records for each of Methods (Int32 FunctionId, String ClassName, MethodName,
//           Bool has source [Int32 Source]), Queries (Int32 QueryId, String Provider, Host, Database,
//           CommandText, WildcardedCommandText, Int32 OriginatingCallId), ExternalCalls (Int32 CallId,
//           String Url, WildcardedUrl, HttpVerb, Int32 StatusCode), Exceptions (Int32 ExceptionId,
//           String ClassName) and Calls, then Int32 id of the entry point (0 = none).
// Call:     Byte kind (1 method, 2 thread, 3 exception, 4 query, 5 external), Int32 Id, ParentId,
//           Int64 Timestamp, Duration, DurationExcludingChildren, Bool Removed, Tags, then by kind:
//           1: Int32 FunctionId, UInt64 InstanceId, Bool HasOperationId, Int32 argument count (-1 = null),
//              Variable x count, Variable ReturnValue, Int32 Source, Bool IsTail, Int32 ErrorCount,
//              InstanceCount, Int64 MinDuration, MaxDuration, ProcessingDuration;
//           2: UInt64 ExecutionContextId, CallbackId, ContinuationId, CompletedTaskId, Int32 ThreadId,
//              SequenceNo, ThreadingStyle, String SourceMethod, Int64 DurationToNextNeighbour,
//              Bool CorrelatesWithASingleThread, MatchedWithEntryPoint, Int32 index of OwningThread
//              among the written traces (-1 = none or not written);
//           3: Int32 ExceptionId, UInt64 InstanceId, String CorrelationId; 4: Int32 QueryId; 5: Int32 CallId.
// Tags:     Int32 count (-1 = null), String x count.
// Variable: Bool present, [String Name, ClassName, Int32 VariableType, Int32 value count, Value x count].
// Value:    Byte tag, then 0 null | 1 Bool | 2 Byte | 3 Int32 | 4 Int64 | 5 Double | 6 String |
//           7 Variable (nested values) | 8 UInt64. Values of other types are written as their text.
// String:   7-bit encoded byte count + 1 (0 = null), then that many UTF-8 bytes.

/// <summary>
/// Writes traces in the binary form read back by DetailsBundle.Parse.
/// </summary>
public static class TraceDetailsWriter
{
    internal const int FormatVersion = 10;

    /// <summary>
    /// One trace as a fragment of the given format version; only the current version, 10, is written.
    /// </summary>
    public static byte[] Write(ITraceDetails trace, int version)
    {
        if (version != FormatVersion)
        {
            throw new ArgumentOutOfRangeException(nameof(version), version, "Only format version " + FormatVersion + " is written");
        }

        using var stream = new MemoryStream();
        using (var writer = new BinaryWriter(stream, Encoding.UTF8, true))
        {
            writer.Write(version);
            ITraceDetails[] traces = [trace];
            WriteHeader(writer, trace);
            WriteBody(writer, trace, traces);
        }

        return stream.ToArray();
    }

    internal static void WriteHeader(BinaryWriter writer, ITraceDetails trace)
    {
        var http = trace as HttpTraceDetails;
        writer.Write((byte)(http != null ? 1 : 0));
        writer.Write(trace.ProcessId);
        writer.Write(trace.ThreadId);
        writer.Write(trace.SequenceNo);
        WriteString(writer, trace.ApiKey);
        writer.Write(trace.Timestamp.ToBinary());
        writer.Write((long)trace.Frequency);
        writer.Write(trace.Duration);
        writer.Write((int)trace.LanguageType);
        switch (trace.RuntimeDetails)
        {
            case DotNetCoreRuntimeDetails core:
                writer.Write((byte)1);
                WriteString(writer, core.RuntimeVersion?.ToString());
                break;
            case DotNetFrameworkRuntimeDetails framework:
                writer.Write((byte)2);
                WriteString(writer, framework.RuntimeVersion?.ToString());
                break;
            default:
                writer.Write((byte)0);
                break;
        }

        writer.Write((int)trace.TerminationReason);
        writer.Write((int)trace.ThreadingStyle);
        writer.Write(trace.OperationId);
        writer.Write((byte)((trace.OperationIdConflict ? 1 : 0) | (trace.Discard ? 2 : 0) | (trace.Finalized ? 4 : 0) |
                            (trace.InTransaction ? 8 : 0) | (trace.IsBackgroundOperation ? 16 : 0) | (trace.IsPrimaryThread ? 32 : 0)));
        WriteString(writer, trace.ContextId);
        WriteString(writer, trace.UserId);
        WriteString(writer, trace.Version);
        WriteTags(writer, trace.Tags);
        writer.Write((trace as TraceDetails)?.OwnerThreadId ?? 0);
        if (http != null)
        {
            WriteString(writer, http.Url);
            WriteString(writer, http.WildcardedUrl);
            WriteString(writer, http.Verb);
            writer.Write(http.StatusCode);
            WriteString(writer, http.Scheme);
            WriteString(writer, http.Host);
            WriteString(writer, http.Path);
            writer.Write(http.UrlWasBuiltFromHttpDetails);
        }
    }

    internal static void WriteBody(BinaryWriter writer, ITraceDetails trace, IReadOnlyList<ITraceDetails> traces)
    {
        writer.Write(trace.Methods.Count);
        foreach (var method in trace.Methods)
        {
            writer.Write(method.FunctionId);
            WriteString(writer, method.ClassName);
            WriteString(writer, method.MethodName);
            writer.Write(method.Source.HasValue);
            if (method.Source.HasValue)
            {
                writer.Write((int)method.Source.Value);
            }
        }

        writer.Write(trace.Queries.Count);
        foreach (var query in trace.Queries)
        {
            writer.Write(query.QueryId);
            WriteString(writer, query.Provider);
            WriteString(writer, query.Host);
            WriteString(writer, query.Database);
            WriteString(writer, query.CommandText);
            WriteString(writer, query.WildcardedCommandText);
            writer.Write(query.OriginatingCallId);
        }

        writer.Write(trace.ExternalCalls.Count);
        foreach (var external in trace.ExternalCalls)
        {
            writer.Write(external.CallId);
            WriteString(writer, external.Url);
            WriteString(writer, external.WildcardedUrl);
            WriteString(writer, external.HttpVerb);
            writer.Write(external.StatusCode);
        }

        writer.Write(trace.Exceptions.Count);
        foreach (var exception in trace.Exceptions)
        {
            writer.Write(exception.ExceptionId);
            WriteString(writer, exception.ClassName);
        }

        writer.Write(trace.Calls.Count);
        foreach (var call in trace.Calls)
        {
            WriteCall(writer, call, traces);
        }

        writer.Write(trace.EntryPoint?.Id ?? 0);
    }

    private static void WriteCall(BinaryWriter writer, ProfiledCall call, IReadOnlyList<ITraceDetails> traces)
    {
        writer.Write(call switch
        {
            ProfiledMethodCall => (byte)1,
            ProfiledThreadCall => (byte)2,
            ProfiledExceptionCall => (byte)3,
            ProfiledQueryCall => (byte)4,
            ProfiledExternalCall => (byte)5,
            _ => throw new ArgumentException("Unknown call type " + call.GetType().Name, nameof(call))
        });
        writer.Write(call.Id);
        writer.Write(call.ParentId);
        writer.Write(call.Timestamp);
        writer.Write(call.Duration);
        writer.Write(call.DurationExcludingChildren);
        writer.Write(call.Removed);
        WriteTags(writer, call.Tags);
        switch (call)
        {
            case ProfiledMethodCall method:
                writer.Write(method.FunctionId);
                writer.Write(method.InstanceId);
                writer.Write(method.HasOperationId);
                writer.Write(method.Arguments?.Count ?? -1);
                foreach (var argument in method.Arguments ?? [])
                {
                    WriteVariable(writer, argument);
                }

                WriteVariable(writer, method.ReturnValue);
                writer.Write((int)method.Source);
                writer.Write(method.IsTail);
                writer.Write(method.ErrorCount);
                writer.Write(method.InstanceCount);
                writer.Write(method.MinDuration);
                writer.Write(method.MaxDuration);
                writer.Write(method.ProcessingDuration);
                break;
            case ProfiledThreadCall thread:
                writer.Write(thread.ExecutionContextId);
                writer.Write(thread.CallbackId);
                writer.Write(thread.ContinuationId);
                writer.Write(thread.CompletedTaskId);
                writer.Write(thread.ThreadId);
                writer.Write(thread.SequenceNo);
                writer.Write((int)thread.ThreadingStyle);
                WriteString(writer, thread.SourceMethod);
                writer.Write(thread.DurationToNextNeighbour);
                writer.Write(thread.CorrelatesWithASingleThread);
                writer.Write(thread.MatchedWithEntryPoint);
                var owner = -1;
                for (var i = 0; i < traces.Count && thread.OwningThread != null; i++)
                {
                    if (ReferenceEquals(traces[i], thread.OwningThread))
                    {
                        owner = i;
                        break;
                    }
                }

                writer.Write(owner);
                break;
            case ProfiledExceptionCall exception:
                writer.Write(exception.ExceptionId);
                writer.Write(exception.InstanceId);
                WriteString(writer, exception.CorrelationId);
                break;
            case ProfiledQueryCall query:
                writer.Write(query.QueryId);
                break;
            case ProfiledExternalCall external:
                writer.Write(external.CallId);
                break;
        }
    }

    private static void WriteVariable(BinaryWriter writer, VariableInfo variable)
    {
        writer.Write(variable != null);
        if (variable == null)
        {
            return;
        }

        WriteString(writer, variable.Name);
        WriteString(writer, variable.ClassName);
        writer.Write((int)variable.Type);
        writer.Write(variable.Values.Count);
        foreach (var value in variable.Values)
        {
            switch (value)
            {
                case null:
                    writer.Write((byte)0);
                    break;
                case bool b:
                    writer.Write((byte)1);
                    writer.Write(b);
                    break;
                case byte b:
                    writer.Write((byte)2);
                    writer.Write(b);
                    break;
                case int i:
                    writer.Write((byte)3);
                    writer.Write(i);
                    break;
                case long l:
                    writer.Write((byte)4);
                    writer.Write(l);
                    break;
                case double d:
                    writer.Write((byte)5);
                    writer.Write(d);
                    break;
                case VariableInfo nested:
                    writer.Write((byte)7);
                    WriteVariable(writer, nested);
                    break;
                case ulong u:
                    writer.Write((byte)8);
                    writer.Write(u);
                    break;
                default:
                    writer.Write((byte)6);
                    WriteString(writer, Convert.ToString(value, CultureInfo.InvariantCulture));
                    break;
            }
        }
    }

    internal static void WriteTags(BinaryWriter writer, TagCollection tags)
    {
        writer.Write(tags?.Count ?? -1);
        foreach (var tag in tags?.TagSet ?? [])
        {
            WriteString(writer, tag);
        }
    }

    internal static void WriteString(BinaryWriter writer, string value)
    {
        if (value == null)
        {
            writer.Write7BitEncodedInt(0);
            return;
        }

        var bytes = Encoding.UTF8.GetBytes(value);
        writer.Write7BitEncodedInt(bytes.Length + 1);
        writer.Write(bytes);
    }
}
