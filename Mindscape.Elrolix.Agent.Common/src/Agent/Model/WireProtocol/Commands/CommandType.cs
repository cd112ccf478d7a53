namespace Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

/// <summary>
/// The command type carried in byte 2 of every profiler command packet.
/// </summary>
public enum CommandType : byte
{
    PROCESS_START = 1,
    THREAD_START = 2,
    THREAD_DESTROY = 3,
    BEGIN_CALL = 4,
    END_CALL = 5,
    SET_INFO = 6,
    EXCEPTION_RAISED = 7,
    EXCEPTION_UNWIND = 8,
    PROCESS_FREQUENCY = 9,
    END_OF_TRACE = 10,
    PROCESS_TYPE = 11,
    PROFILER_SAMPLING = 12,
    BEGIN_TRANSACTION = 13,
    END_TRANSACTION = 14,
    HTTP_INCOMING_REQUEST_INFORMATION = 15,
    HTTP_OUTGOING_REQUEST_INFORMATION = 16,
    SQL_INFORMAITON = 17,
    EXCEPTION_RAISED_WITH_DETAILS = 18,
    SET_INFO2 = 19,
    THREAD_START_2 = 20,
    BEGIN_CALL_WITH_LINE_DETAILS = 21,
    PROFILER_VERSION = 22,
    DISCARD_TRACE = 23,

    /// <summary>A batch packet: a 13-byte header followed by complete inner commands.</summary>
    BATCHED_COMMAND = 24,
    Batch = BATCHED_COMMAND
}
