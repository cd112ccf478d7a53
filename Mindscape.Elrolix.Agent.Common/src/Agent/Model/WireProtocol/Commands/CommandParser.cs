using System.Buffers.Binary;
using System.Text;
using Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

// Wire layout of profiler commands. All integers are little-endian.
//
// Single command (at least 19 bytes):
//   0  Int16  total length in bytes, counting these two bytes
//   2  Byte   CommandType
//   3  Int32  process id
//   7  Int32  thread id
//   11 Int64  timestamp in profiler ticks (PROCESS_FREQUENCY ticks per second)
//   19 body, by type; the body must end exactly at the total length:
//     PROCESS_START, THREAD_START, THREAD_DESTROY, END_OF_TRACE, PROFILER_SAMPLING,
//     DISCARD_TRACE, END_TRANSACTION                  (empty)
//     THREAD_START_2                                  Int32 parent thread id
//     PROCESS_FREQUENCY                               UInt64 ticks per second
//     PROFILER_VERSION                                String version
//     PROCESS_TYPE, BEGIN_TRANSACTION                 String technology, String process type, String API key
//     SET_INFO                                        Int32 function id, String class name, String method name
//     SET_INFO2                                       as SET_INFO, then Byte MethodCallSource
//     BEGIN_CALL, BEGIN_CALL_WITH_LINE_DETAILS        Int32 function id, UInt64 object id, UInt64 operation id (0 = none),
//                                                     UInt16 argument count, Variable x count
//     END_CALL                                        Int32 function id, Byte flags (1 = tail call, 2 = return value follows),
//                                                     [Variable return value]
//     EXCEPTION_RAISED                                UInt64 exception object id
//     EXCEPTION_RAISED_WITH_DETAILS                   UInt64 exception object id, String class name, String correlation id
//     EXCEPTION_UNWIND                                Int32 function id
//     HTTP_INCOMING_REQUEST_INFORMATION,
//     HTTP_OUTGOING_REQUEST_INFORMATION               Int64 duration in ticks, Int32 status code, String verb, String URL
//     SQL_INFORMAITON                                 Int64 duration in ticks, String provider, String host, String database,
//                                                     String query
//   (the header timestamp is the start of the call, request or query)
//
// String:   UInt16 byte count, then that many UTF-8 bytes; the count 0xFFFF stands for null.
// Variable: String name, String class name, Byte VariableType, UInt16 value count, Value x count.
// Value:    Byte tag, then 0 null | 1 Byte bool | 2 Byte | 3 Int32 | 4 Int64 | 5 Double | 6 String |
//           7 Variable (a field of an object; nested at most 16 deep).
//
// Batch (CommandType.BATCHED_COMMAND), read by BatchedCommand, not by the parsers:
//   0 Int16 total length, 2 Byte type, 3 Int32 process id, 7 UInt32 batch counter,
//   11 Int16 command count, 13 the commands, each a complete single command as above.
//
// Parse returns null for input shorter than the header, a length prefix that differs from the
// input length, an unknown type (batches included) or a body that is cut short or too long.

/// <summary>
/// Decodes one command (length prefix included) into an <see cref="ICommand"/>.
/// </summary>
public static class CommandParser
{
    public const int HeaderSize = 19;
    private const ushort NullString = 0xFFFF;
    private const int MaximumVariableDepth = 16;

    public static ICommand? Parse(ReadOnlySpan<byte> payload) => Parse(payload, null);

    /// <summary>
    /// The resolver, when given, supplies the class and method names of function ids for the
    /// commands' ToString.
    /// </summary>
    internal static ICommand? Parse(ReadOnlySpan<byte> payload, MethodNameResolver? resolver)
    {
        if (payload.Length < HeaderSize)
        {
            return null;
        }

        var reader = new Reader(payload);
        if (reader.Int16() != payload.Length)
        {
            return null;
        }

        var type = (CommandType)reader.Byte();
        var pid = reader.Int32();
        var tid = reader.Int32();
        var ts = reader.Int64();
        CommandBase? command;
        int? functionId = null;

        switch (type)
        {
            case CommandType.PROCESS_START:
            case CommandType.THREAD_START:
            case CommandType.THREAD_DESTROY:
            case CommandType.END_OF_TRACE:
            case CommandType.PROFILER_SAMPLING:
            case CommandType.DISCARD_TRACE:
                command = new HeaderOnlyCommand(type, pid, tid, ts);
                break;
            case CommandType.END_TRANSACTION:
                command = new EndTransactionCommand(pid, tid, ts);
                break;
            case CommandType.THREAD_START_2:
                command = new ThreadStart2Command(pid, tid, ts, reader.Int32());
                break;
            case CommandType.PROCESS_FREQUENCY:
                command = new ProcessFrequencyCommand(pid, tid, ts, reader.UInt64());
                break;
            case CommandType.PROFILER_VERSION:
                command = new ProfilerVersionCommand(pid, tid, ts, reader.String());
                break;
            case CommandType.PROCESS_TYPE:
                command = new ProcessTypeCommand(pid, tid, ts, reader.String(), reader.String(), reader.String());
                break;
            case CommandType.BEGIN_TRANSACTION:
                command = new BeginTransactionCommand(pid, tid, ts, reader.String(), reader.String(), reader.String());
                break;
            case CommandType.SET_INFO:
                command = new MethodInfoCommand(pid, tid, ts, reader.Int32(), reader.String(), reader.String());
                break;
            case CommandType.SET_INFO2:
                command = new MethodInfo2Command(pid, tid, ts, reader.Int32(), reader.String(), reader.String(), (MethodCallSource)reader.Byte());
                break;
            case CommandType.BEGIN_CALL:
            case CommandType.BEGIN_CALL_WITH_LINE_DETAILS:
            {
                functionId = reader.Int32();
                var objectId = reader.UInt64();
                var operationId = reader.UInt64();
                int count = reader.UInt16();
                var arguments = new List<VariableInfo>(Math.Min(count, reader.Remaining));
                for (var i = 0; i < count && !reader.Failed; i++)
                {
                    arguments.Add(reader.Variable(0)!);
                }
                command = new BeginCallCommand(type, pid, tid, ts, functionId.Value, objectId, operationId, arguments);
                break;
            }
            case CommandType.END_CALL:
            {
                functionId = reader.Int32();
                var flags = reader.Byte();
                var returnValue = (flags & 2) != 0 ? reader.Variable(0) : null;
                command = new EndCallCommand(pid, tid, ts, functionId.Value, (flags & 1) != 0, returnValue);
                break;
            }
            case CommandType.EXCEPTION_RAISED:
                command = new ExceptionRaisedCommand(pid, tid, ts, reader.UInt64());
                break;
            case CommandType.EXCEPTION_RAISED_WITH_DETAILS:
                command = new ExceptionRaisedWithDetailsCommand(pid, tid, ts, reader.UInt64(), reader.String(), reader.String());
                break;
            case CommandType.EXCEPTION_UNWIND:
                functionId = reader.Int32();
                command = new UnwindCallCommand(pid, tid, ts, functionId.Value);
                break;
            case CommandType.HTTP_INCOMING_REQUEST_INFORMATION:
                command = new HttpIncomingRequestInformationCommand(pid, tid, ts, reader.Int64(), reader.Int32(), reader.String(), reader.String());
                break;
            case CommandType.HTTP_OUTGOING_REQUEST_INFORMATION:
                command = new HttpOutgoingRequestInformationCommand(pid, tid, ts, reader.Int64(), reader.Int32(), reader.String(), reader.String());
                break;
            case CommandType.SQL_INFORMAITON:
                command = new SqlInformationCommand(pid, tid, ts, reader.Int64(), reader.String(), reader.String(), reader.String(), reader.String());
                break;
            default:
                return null;
        }

        if (reader.Failed || reader.Remaining != 0)
        {
            return null;
        }

        if (functionId.HasValue && resolver != null && resolver(pid, functionId.Value, out var className, out var methodName))
        {
            command.ResolvedClassName = className;
            command.ResolvedMethodName = methodName;
        }

        return command;
    }

    /// <summary>
    /// Reads little-endian fields in order. Reading past the end sets Failed and yields defaults,
    /// so a parse checks Failed once at the end.
    /// </summary>
    private ref struct Reader
    {
        private readonly ReadOnlySpan<byte> _data;
        private int _position;

        public Reader(ReadOnlySpan<byte> data)
        {
            _data = data;
            _position = 0;
            Failed = false;
        }

        public bool Failed { get; private set; }

        public int Remaining => _data.Length - _position;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (Failed || count > Remaining)
            {
                Failed = true;
                return ReadOnlySpan<byte>.Empty;
            }

            var slice = _data.Slice(_position, count);
            _position += count;
            return slice;
        }

        public byte Byte()
        {
            var s = Take(1);
            return s.IsEmpty ? (byte)0 : s[0];
        }

        public short Int16()
        {
            var s = Take(2);
            return s.IsEmpty ? (short)0 : BinaryPrimitives.ReadInt16LittleEndian(s);
        }

        public ushort UInt16()
        {
            var s = Take(2);
            return s.IsEmpty ? (ushort)0 : BinaryPrimitives.ReadUInt16LittleEndian(s);
        }

        public int Int32()
        {
            var s = Take(4);
            return s.IsEmpty ? 0 : BinaryPrimitives.ReadInt32LittleEndian(s);
        }

        public long Int64()
        {
            var s = Take(8);
            return s.IsEmpty ? 0 : BinaryPrimitives.ReadInt64LittleEndian(s);
        }

        public ulong UInt64()
        {
            var s = Take(8);
            return s.IsEmpty ? 0 : BinaryPrimitives.ReadUInt64LittleEndian(s);
        }

        public string? String()
        {
            var length = UInt16();
            if (length == NullString)
            {
                return null;
            }

            var s = Take(length);
            return Failed ? null : Encoding.UTF8.GetString(s);
        }

        public VariableInfo? Variable(int depth)
        {
            if (depth >= MaximumVariableDepth)
            {
                Failed = true;
                return null;
            }

            var name = String();
            var className = String();
            var type = (VariableType)Byte();
            int count = UInt16();
            var values = new List<object>(Math.Min(count, Remaining));
            for (var i = 0; i < count && !Failed; i++)
            {
                values.Add(Value(depth)!);
            }

            return Failed ? null : new VariableInfo { Name = name, ClassName = className, Type = type, Values = values };
        }

        private object? Value(int depth)
        {
            switch (Byte())
            {
                case 0: return null;
                case 1: return Byte() != 0;
                case 2: return Byte();
                case 3: return Int32();
                case 4: return Int64();
                case 5:
                    var s = Take(8);
                    return s.IsEmpty ? 0d : BinaryPrimitives.ReadDoubleLittleEndian(s);
                case 6: return String();
                case 7: return Variable(depth + 1);
                default:
                    Failed = true;
                    return null;
            }
        }
    }
}
