/*
 * Prints a decoded command to the console with a UTC timestamp and byte count, or a raw dump when
 * parsing fails, and can also append the raw bytes to disk. Files go in one folder per process id
 * under the working directory captured when the class is first used, with one file per UTC minute.
 */
using System;
using System.IO;
using Mindscape.Elrolix.Agent.Common.Diagnostics.Log.Agent;
using Mindscape.Elrolix.Agent.Model.WireProtocol.Commands;

namespace Elrolix.Agent.Core.Utils;

public static partial class PayloadHelper
{
    private static readonly string OutputPath = Directory.GetCurrentDirectory();

    public static void DecodePayload(Span<byte> payload, bool writeToFile)
    {
        var command = CommandParser.Parse(payload);

        if (command == null)
        {
            Console.WriteLine(
                $@"[{DateTimeOffset.UtcNow:HH:mm:ss.fff}][{payload.Length,3}b]: Invalid call, payload was {ReceiverUtils.PrintRawPayload(payload)}");
        }
        else
        {

            Console.WriteLine($@"[{DateTimeOffset.UtcNow:HH:mm:ss.fff}][{payload.Length,3}b]: {command}");
        }

        if (writeToFile)
        {
            // Payloads that fail to parse are filed under process 0.
            RecordActivity(command?.ProcessId ?? 0, payload);
        }
    }

    private static void RecordActivity(int processId, Span<byte> payload)
    {
        var directory = Path.Combine(OutputPath, processId.ToString());
        if (!Directory.Exists(directory))
        {
            Directory.CreateDirectory(directory);
        }

        var fileName = $"{DateTimeOffset.UtcNow:yyyy-MM-dd-HH-mm}.command";

        // OpenWrite doesn't truncate, and seeking to the end appends, so payloads received in the
        // same minute pile up in one file with no separators.
        using (var fileStream = File.OpenWrite(Path.Combine(directory, fileName)))
        {
            fileStream.Seek(0, SeekOrigin.End);
            fileStream.Write(payload);
            fileStream.Flush();
            fileStream.Close();
        }
    }
}
