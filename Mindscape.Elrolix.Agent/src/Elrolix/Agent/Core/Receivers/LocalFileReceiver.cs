/*
 * Polls a folder every two seconds and hands each command found in its files to the onReceive
 * callback. Files ending ".commands.hr" are read as text, where marked lines hold a JSON byte
 * array, and files ending ".commands.raw" hold back-to-back length-prefixed commands. A file
 * parsed without error is deleted, and one that throws is renamed with a ".failed" suffix so that
 * later scans skip it. Files with other extensions are logged with a warning and left in place, so
 * they are reported again on every tick. The Acknowledgement returned by onReceive is not used
 * here.
 */
using System.Text.Json;
using Microsoft.Extensions.Logging;

namespace Elrolix.Agent.Core.Receivers;

public sealed class LocalFileReceiver(ILogger<LocalFileReceiver> logger)
{
    private readonly ILogger<LocalFileReceiver> logger = logger;
    /// <summary>
    /// The timer belongs to the instance, and its first tick comes two seconds after Listen starts
    /// waiting, so the folder is never scanned sooner than that.
    /// </summary>
    private readonly PeriodicTimer timer = new(TimeSpan.FromSeconds(2));

    public async Task Listen(LocalFileConfig config, Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, CancellationToken token)
    {
        logger.Log(LogLevel.Information, "Local File Receiver is starting");
        logger.Log(LogLevel.Information, "Local File Receiver is monitoring {Folder}", config.TraceFolder);

        // A missing folder only logs a warning, because the loop checks for it again on every tick
        // and picks it up once it is created.
        if (!Directory.Exists(config.TraceFolder))
        {
            logger.Log(LogLevel.Warning, "Local File Receiver is monitoring {Folder} but it does not exist", config.TraceFolder);
        }


        // Cancelling the token makes WaitForNextTickAsync throw OperationCanceledException, so
        // Listen ends by throwing rather than by returning.
        while (await timer.WaitForNextTickAsync(token))
        {
            if (Directory.Exists(config.TraceFolder))
            {
                foreach (var file in Directory.GetFiles(config.TraceFolder))
                {
                    logger.Log(LogLevel.Information, "Local File Receiver found {File}", file);

                    if (!file.EndsWith(".failed"))
                    {
                        try
                        {
                            var parsed = false;
                            // These suffix checks are case-sensitive, so a file ending
                            // ".Commands.HR" falls through to the warning branch.
                            if (file.EndsWith(".commands.hr"))
                            {
                                await ParseHumanReadable(file, onReceive, token);
                                parsed = true;
                            }
                            else if (file.EndsWith(".commands.raw"))
                            {
                                await ParseRaw(file, onReceive, token);
                                parsed = true;
                            }
                            else
                            {
                                logger.LogWarning("Local File Receiver found {File} but it does not have a valid extension", file);
                            }

                            // The file is deleted only after every command in it was delivered; if
                            // a later command throws, the earlier ones have already reached
                            // onReceive before the file is renamed.
                            if (parsed)
                            {
                                logger.Log(LogLevel.Information, "Local File Receiver processed {File}", file);
                                File.Delete(file);
                            }
                        }
                        catch (Exception) when (token.IsCancellationRequested)
                        {
                            // Cancellation was requested; not going to blow up
                        }
                        catch (Exception ex)
                        {
                            // Renaming with the ".failed" suffix takes the file out of later
                            // scans; a file interrupted by cancellation is left under its name and
                            // is read again on the next run.
                            logger.LogError(ex, "Local File Receiver failed to process {File}", file);
                            File.Move(file, file + ".failed");
                        }
                    }
                }
            }
        }
    }

    private static async Task ParseHumanReadable(string file, Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, CancellationToken token)
    {
        await using var fs = File.Open(file, FileMode.Open);
        using var sr = new StreamReader(fs);

        // Only lines whose first character is the marker are commands; empty lines and all other
        // text are ignored. For example, the line "┌ [6,0,1,2,3,4]" becomes the six bytes 6, 0, 1,
        // 2, 3, 4.
        while (await sr.ReadLineAsync() is { } line)
        {
            if (line.Length > 0)
            {
                if (line[0] == '┌') // Special first character to signify that this is a command
                {
                    // A JSON value outside 0–255 makes the deserializer throw, and the file is
                    // then renamed ".failed".
                    var bytes = JsonSerializer.Deserialize<List<byte>>(line[1..].Trim()).ToArray();
                    await onReceive((ReadOnlyMemory<byte>)bytes, token);
                }
            }
        }
    }

    /// <summary>
    /// Each command starts with a two-byte length read with BitConverter, so in the machine's byte
    /// order, and that length counts the header itself.
    /// </summary>
    private static async Task ParseRaw(string file, Func<ReadOnlyMemory<byte>, CancellationToken, Task<Acknowledgement>> onReceive, CancellationToken token)
    {
        var commandLengthBuffer = new byte[2];
        await using var fs = File.Open(file, FileMode.Open);

        while (fs.Position < fs.Length)
        {
            // A file cut short ends in EndOfStreamException, so it is renamed .failed.
            await fs.ReadExactlyAsync(commandLengthBuffer.AsMemory(0, 2), token);
            var expectedLength = BitConverter.ToInt16(commandLengthBuffer, 0);
            // Header values of 0x8000 and above read as negative and are rejected here along with
            // 0 and 1.
            if (expectedLength < 2)
            {
                throw new InvalidDataException("Command length is smaller than its header.");
            }
            var commandBuffer = new byte[expectedLength];
            // The header is kept in the buffer, so the callback gets the whole command. For
            // example, the bytes 05 00 AA BB CC give a length of 5, three more bytes are read, and
            // all five are passed on.
            Array.Copy(commandLengthBuffer, commandBuffer, 2);
            await fs.ReadExactlyAsync(commandBuffer.AsMemory(2, expectedLength - 2), token);
            await onReceive((ReadOnlyMemory<byte>)commandBuffer, token);
        }
    }

    public record LocalFileConfig(string TraceFolder);
}
