/*
 * Tests that single wire-protocol commands decode into typed command objects, and that batches,
 * malformed input and unknown types are handled. CommandBytes builds each payload as a 19-byte
 * header followed by the body fields a test appends. The header is a 16-bit little-endian total
 * length, a type byte, process id, thread id and a 64-bit timestamp. Strings are written as a
 * 16-bit UTF-8 byte count (0xFFFF for null) and then the bytes. Bytes() patches the real length
 * into the first two bytes once the body is complete. The Batch helper puts several such payloads
 * behind a batch header, and the batch test walks them by their own length prefixes.
 */
using System.Buffers.Binary;
using System.Text;
using Elrolix.Agent.Core.Receivers;
using Microsoft.Extensions.Logging.Abstractions;
using Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;
using Mindscape.Elrolix.Agent.Model.WireProtocol.ExtendedCommands;
using Mindscape.Elrolix.APM.Messages;
using Mindscape.Elrolix.APM.Messages.Binary;
using Xunit;

namespace Elrolix.Tests.Model;

public class CommandParserTests
{
    [Fact]
    public void ParsesEachCommandKind()
    {
        // Each case pairs a payload with a check on the parsed command. Every payload uses
        // CommandBytes' default header (process 7, thread 3, timestamp 1000), so the shared header
        // assertions in the loop hold for all of them.
        var cases = new (byte[] Bytes, Action<ICommand> Check)[]
        {
            (new CommandBytes(CommandType.PROCESS_START).Bytes(), c => Assert.Equal(CommandType.PROCESS_START, c.Type)),
            (new CommandBytes(CommandType.THREAD_START_2).I32(2).Bytes(), c => Assert.Equal(2, Assert.IsType<ThreadStart2Command>(c).ParentThreadId)),
            (new CommandBytes(CommandType.PROCESS_FREQUENCY).U64(10_000_000).Bytes(), c => Assert.Equal(10_000_000UL, Assert.IsType<ProcessFrequencyCommand>(c).Frequency)),
            (new CommandBytes(CommandType.PROFILER_VERSION).Str("5.1.0").Bytes(), c => Assert.Equal("5.1.0", Assert.IsType<ProfilerVersionCommand>(c).ProfilerVersion)),
            (new CommandBytes(CommandType.PROCESS_TYPE).Str(".NET CORE 8.0.1").Str("DOTNET_CORE").Str("key").Bytes(), c =>
            {
                var p = Assert.IsType<ProcessTypeCommand>(c);
                Assert.Equal((".NET CORE 8.0.1", "DOTNET_CORE", "key"), (p.TechnologyType, p.ProcessType, p.ApiKey));
            }),
            (new CommandBytes(CommandType.BEGIN_TRANSACTION).Str(null).Str("STANDALONE").Str("käy").Bytes(), c =>
            {
                // The null technology type travels as the 0xFFFF length marker. "käy" is written
                // as 4 UTF-8 bytes for 3 characters, so the parser must read the prefix as a byte
                // count, not a character count.
                var b = Assert.IsType<BeginTransactionCommand>(c);
                Assert.Equal(((string?)null, "STANDALONE", "käy"), (b.TechnologyType, b.ProcessType, b.ApiKey));
            }),
            (new CommandBytes(CommandType.END_TRANSACTION).Bytes(), c => Assert.IsType<EndTransactionCommand>(c)),
            (new CommandBytes(CommandType.SET_INFO).I32(9).Str("Shop.Orders").Str("Get").Bytes(), c =>
            {
                var m = Assert.IsType<MethodInfoCommand>(c);
                Assert.Equal((9, "Shop.Orders", "Get"), (m.FunctionId, m.ClassName, m.MethodName));
            }),
            (new CommandBytes(CommandType.SET_INFO2).I32(9).Str("A").Str("B").U8((byte)MethodCallSource.Thread).Bytes(), c =>
                Assert.Equal(MethodCallSource.Thread, Assert.IsType<MethodInfo2Command>(c).Source)),
            (new CommandBytes(CommandType.EXCEPTION_RAISED).U64(77).Bytes(), c => Assert.Equal(77UL, Assert.IsType<ExceptionRaisedCommand>(c).ObjectId)),
            (new CommandBytes(CommandType.EXCEPTION_RAISED_WITH_DETAILS).U64(77).Str("System.IO.IOException").Str("c1").Bytes(), c =>
            {
                // The expected Timestamp of 1000 is not in the body; it comes from the header
                // default, as it does for the outgoing HTTP request below.
                var e = Assert.IsType<ExceptionRaisedWithDetailsCommand>(c);
                Assert.Equal((77UL, "System.IO.IOException", "c1", 1000L), (e.ObjectId, e.ClassName, e.CorrelationId, e.Timestamp));
            }),
            (new CommandBytes(CommandType.EXCEPTION_UNWIND).I32(9).Bytes(), c => Assert.Equal(9, Assert.IsType<UnwindCallCommand>(c).FunctionId)),
            (new CommandBytes(CommandType.HTTP_INCOMING_REQUEST_INFORMATION).I64(500).I32(404).Str("GET").Str("/orders/1").Bytes(), c =>
            {
                var h = Assert.IsType<HttpIncomingRequestInformationCommand>(c);
                Assert.Equal((500L, 404, "GET", "/orders/1"), (h.Duration, h.StatusCode, h.HttpVerb, h.Url));
            }),
            (new CommandBytes(CommandType.HTTP_OUTGOING_REQUEST_INFORMATION).I64(20).I32(200).Str("POST").Str("http://b/x").Bytes(), c =>
            {
                var h = Assert.IsType<HttpOutgoingRequestInformationCommand>(c);
                Assert.Equal((20L, 200, "POST", "http://b/x", 1000L), (h.Duration, h.StatusCode, h.HttpVerb, h.Url, h.Timestamp));
            }),
            (new CommandBytes(CommandType.SQL_INFORMAITON).I64(30).Str("System.Data.SqlClient").Str("db1").Str("shop").Str("SELECT 1").Bytes(), c =>
            {
                var s = Assert.IsType<SqlInformationCommand>(c);
                Assert.Equal((30L, "System.Data.SqlClient", "db1", "shop", "SELECT 1"), (s.Duration, s.DataProvider, s.Host, s.Database, s.Query));
            }),
        };

        foreach (var (bytes, check) in cases)
        {
            // Parse takes the whole payload, including its length prefix, and every case must
            // decode to a non-null command.
            var command = CommandParser.Parse(bytes);
            Assert.NotNull(command);
            // UniqueTraceKey puts the process id in the high 32 bits and the thread id in the low
            // ones: (7 << 32) | 3 = 30064771075, and its text form is "7:3".
            Assert.Equal((7, 3, (7L << 32) | 3, "7:3"), (command.ProcessId, command.ThreadId, command.UniqueTraceKey, command.UniqueTraceKeyAsText));
            check(command);
        }
    }

    [Fact]
    public void CallCommandsCarryArgumentsAndReturnValue()
    {
        // The begin-call body is function id 9, instance id 0x1234, a further 64-bit value 5 and a
        // 16-bit argument count of 2, followed by the two arguments in Var layout.
        var begin = new CommandBytes(CommandType.BEGIN_CALL_WITH_LINE_DETAILS).I32(9).U64(0x1234).U64(5).U16(2)
            .Var("id", VariableType.DotNet_Int32, 42)
            .Var("filter", VariableType.Object, new NestedVar("Name", VariableType.String, "bob"), 99L, null)
            .Bytes();
        var call = Assert.IsType<BeginCallCommand>(CommandParser.Parse(begin)).GetProfiledMethodCall();

        // Timestamp is read through the ProfiledCall cast and equals the header's 1000.
        Assert.Equal((9, 0x1234UL, 1000L, true), (call.FunctionId, call.InstanceId, ((ProfiledCall)call).Timestamp, call.HasOperationId));
        Assert.Equal(("id", VariableType.DotNet_Int32, 42), (call.Arguments[0].Name, call.Arguments[0].Type, (int)call.Arguments[0].GetValue(0)));
        var filter = call.Arguments[1];
        // The "filter" argument holds three tagged values: a nested variable, the long 99 and a
        // null (tag 0). So ValueCount is 3, and the null comes back as null.
        Assert.Equal((3, 99L, null), (filter.ValueCount, (long)filter.GetValue(1), filter.GetValue(2)));
        // The nested value decodes to its own VariableInfo, whose first value is the string "bob".
        Assert.Equal("bob", Assert.IsType<VariableInfo>(filter.GetValue(0)).GetValue(0));

        // A flags byte of 3 after the function id yields IsTail true and a return value, here an
        // unnamed string variable.
        var end = Assert.IsType<EndCallCommand>(CommandParser.Parse(new CommandBytes(CommandType.END_CALL).I32(9).U8(3).Var("", VariableType.String, "done").Bytes()));
        Assert.Equal((9, true, "done"), (end.FunctionId, end.IsTail, end.GetBinaryReturnValue()!.GetValue(0)));
        // With a flags byte of 0 no return value is read, and GetBinaryReturnValue returns null.
        Assert.Null(Assert.IsType<EndCallCommand>(CommandParser.Parse(new CommandBytes(CommandType.END_CALL).I32(9).U8(0).Bytes())).GetBinaryReturnValue());
    }

    [Fact]
    public void ReusableParserNamesFunctionsThroughResolver()
    {
        // The resolver gets the process id and function id and reports whether it knows the class
        // and method, filling them through its out parameters. Only process 7 with function 9
        // resolves here.
        var parser = new ReusableCommandParser((int pid, int fid, out string c, out string m) =>
        {
            (c, m) = pid == 7 && fid == 9 ? ("Shop.Orders", "Get") : (null!, null!);
            return pid == 7 && fid == 9;
        });

        // A resolved name appears in the command's text as "Class::Method". Function 8 is unknown,
        // so its text has no "::" at all.
        Assert.Contains("Shop.Orders::Get", parser.Parse(new CommandBytes(CommandType.EXCEPTION_UNWIND).I32(9).Bytes())!.ToString());
        Assert.DoesNotContain("::", parser.Parse(new CommandBytes(CommandType.EXCEPTION_UNWIND).I32(8).Bytes())!.ToString());
    }

    [Fact]
    public void BatchIsSplitIntoItsCommands()
    {
        var first = new CommandBytes(CommandType.THREAD_START).Bytes();
        var second = new CommandBytes(CommandType.EXCEPTION_UNWIND).I32(4).Bytes();
        // A batch for process 7 with counter 12, holding the two commands back to back after the
        // batch header.
        var batch = Batch(7, 12, first, second);

        var command = new BatchedCommand(batch);
        Assert.Equal((7, 12u, 2), (command.ProcessId, command.Counter, command.CommandCount));

        // Commands start right after the batch header. Each begins with its own 16-bit length,
        // which gives both the slice to parse and the step to the next command.
        var offset = BatchedCommand.HeaderSize;
        var parsed = new List<ICommand?>();
        for (var i = 0; i < command.CommandCount; i++)
        {
            var size = BinaryPrimitives.ReadInt16LittleEndian(command.Payload.Span[offset..]);
            parsed.Add(CommandParser.Parse(command.Payload.Span.Slice(offset, size)));
            offset += size;
        }

        // Walking both commands must end exactly at the payload's end, so no bytes sit between or
        // after them.
        Assert.Equal(command.Payload.Length, offset);
        Assert.Equal(new[] { CommandType.THREAD_START, CommandType.EXCEPTION_UNWIND }, parsed.Select(c => c!.Type));
        // The single-command parser returns null for a whole batch.
        Assert.Null(CommandParser.Parse(batch));
    }

    /// <summary>
    /// Each payload breaks one rule of the layout, and every one must make Parse return null rather
    /// than a partial command.
    /// </summary>
    public static TheoryData<byte[]> Malformed()
    {
        var setInfo = new CommandBytes(CommandType.SET_INFO).I32(9).Str("A").Str("B").Bytes();
        var badLength = (byte[])setInfo.Clone();
        // The length prefix is little-endian, so bumping byte 0 raises it by one. This payload is
        // 19 + 4 + 3 + 3 = 29 bytes long but claims 30.
        badLength[0]++;
        return new TheoryData<byte[]>
        {
            setInfo[..18],                                                        // shorter than the header
            badLength,                                                            // length prefix differs
            new CommandBytes((CommandType)250).Bytes(),                                   // unknown type
            new CommandBytes(CommandType.SET_INFO).I32(9).Str("A").Bytes(),               // body cut short
            new CommandBytes(CommandType.EXCEPTION_UNWIND).I32(9).U8(0).Bytes(),          // trailing byte
            new CommandBytes(CommandType.PROFILER_VERSION).U16(40).Bytes(),               // string longer than the body
            new CommandBytes(CommandType.END_CALL).I32(9).U8(2).Str("r").Str(null).U8(0).U16(1).U8(99).Bytes(), // unknown value tag
        };
    }

    [Theory]
    [MemberData(nameof(Malformed))]
    public void RejectsMalformedAndUnknownCommands(byte[] payload)
    {
        Assert.Null(CommandParser.Parse(payload));
    }

    /// <summary>
    /// Writes the batch header little-endian: total length at byte 0, batch type at byte 2, process
    /// id at 3, counter at 7 and command count at 11. The given commands are then copied in order
    /// starting at HeaderSize.
    /// </summary>
    internal static byte[] Batch(int pid, uint counter, params byte[][] commands)
    {
        var batch = new byte[BatchedCommand.HeaderSize + commands.Sum(c => c.Length)];
        // The total includes the header, so the test's commands of 19 and 23 bytes give HeaderSize
        // + 42.
        BinaryPrimitives.WriteInt16LittleEndian(batch, (short)batch.Length);
        batch[2] = (byte)CommandType.BATCHED_COMMAND;
        BinaryPrimitives.WriteInt32LittleEndian(batch.AsSpan(3), pid);
        BinaryPrimitives.WriteUInt32LittleEndian(batch.AsSpan(7), counter);
        BinaryPrimitives.WriteInt16LittleEndian(batch.AsSpan(11), (short)commands.Length);
        var offset = BatchedCommand.HeaderSize;
        foreach (var command in commands)
        {
            command.CopyTo(batch, offset);
            offset += command.Length;
        }
        return batch;
    }
}

/// <summary>
/// A nested variable value for <see cref="CommandBytes.Var"/>.
/// </summary>
internal record NestedVar(string Name, VariableType Type, params object?[] Values);

/// <summary>
/// Builds one command in the layout described at the top of CommandParser.
/// </summary>
internal sealed class CommandBytes
{
    /// <summary>
    /// The stream collects the payload. Bytes() copies it out into a new array rather than handing
    /// over the stream.
    /// </summary>
    private readonly MemoryStream _stream = new();
    private readonly BinaryWriter _writer;

    public CommandBytes(CommandType type, int processId = 7, int threadId = 3, long timestamp = 1000)
    {
        _writer = new BinaryWriter(_stream);
        // Placeholder for the length prefix, overwritten in Bytes() once the full size is known.
        _writer.Write((short)0);
        _writer.Write((byte)type);
        _writer.Write(processId);
        _writer.Write(threadId);
        _writer.Write(timestamp);
    }

    public CommandBytes U8(byte value) { _writer.Write(value); return this; }
    public CommandBytes U16(ushort value) { _writer.Write(value); return this; }
    public CommandBytes I32(int value) { _writer.Write(value); return this; }
    public CommandBytes I64(long value) { _writer.Write(value); return this; }
    public CommandBytes U64(ulong value) { _writer.Write(value); return this; }

    /// <summary>
    /// Writes a string as a 16-bit count of UTF-8 bytes followed by the bytes; 0xFFFF stands for
    /// null.
    /// </summary>
    public CommandBytes Str(string? value)
    {
        if (value == null)
        {
            return U16(0xFFFF);
        }
        var bytes = Encoding.UTF8.GetBytes(value);
        U16((ushort)bytes.Length);
        _writer.Write(bytes);
        return this;
    }

    /// <summary>
    /// Writes one variable: its name, a null second string, the type byte and a 16-bit value count.
    /// Each value then follows as a tag byte and its data: 0 null, 3 Int32, 4 Int64, 6 string, or 7
    /// for a nested variable written recursively.
    /// </summary>
    public CommandBytes Var(string name, VariableType type, params object?[] values)
    {
        Str(name).Str(null).U8((byte)type).U16((ushort)values.Length);
        foreach (var value in values)
        {
            // The discard lets the switch expression call the chaining writers. Any other value
            // type throws ArgumentException naming that type.
            _ = value switch
            {
                null => U8(0),
                int i => U8(3).I32(i),
                long l => U8(4).I64(l),
                string s => U8(6).Str(s),
                NestedVar v => U8(7).Var(v.Name, v.Type, v.Values),
                _ => throw new ArgumentException(value.GetType().Name)
            };
        }
        return this;
    }

    public byte[] Bytes()
    {
        // Flushing before ToArray puts everything the writer buffered into the stream.
        _writer.Flush();
        var bytes = _stream.ToArray();
        // BinaryWriter writes little-endian, and the prefix written here uses the same byte order
        // as the header fields.
        BinaryPrimitives.WriteInt16LittleEndian(bytes, (short)bytes.Length);
        return bytes;
    }
}
