/*
 * Serves one TCP client. It polls the socket, sends a keep-alive byte while idle, and splits the
 * incoming stream into packets that are queued whole. Each packet starts with a 16-bit size, read
 * with BitConverter, that counts the whole packet including those two bytes. A packet may span
 * several reads; buffer, bufferOffset and residualLength track the unfinished one, and a size
 * prefix split across reads is carried into the next read. A size under 19 drops the connection,
 * and the client is closed on every path through the end of Execute.
 */
using System;
using System.IO;
using System.Net.Sockets;
using System.Threading;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;

namespace Mindscape.Elrolix.Agent.Receivers
{
    public class TcpClientWorker
    {
        private const int BufferSize = 65536;
        private const int PollingDelay = 10;
        /// <summary>
        /// This is the number of seconds between keep-alive bytes while the client sends nothing.
        /// </summary>
        private const int KeepAliveInternal = 10;

        private readonly TcpClient _client;
        private readonly IAgentLogger _logger;
        private readonly IProcessingQueue<byte[]> _queue;
        private readonly CancellationToken _token;

        private string _id;

        private byte[] _receiveBuffer = new byte[BufferSize];
        /// <summary>
        /// This starts at construction time, so the first idle poll sends a keep-alive at once.
        /// </summary>
        private DateTime _nextKeepAlivePacketTime = DateTime.UtcNow;

        public event EventHandler<int> DataReceived;

        public TcpClientWorker(string id, TcpClient client, IAgentLogger logger, IProcessingQueue<byte[]> queue, CancellationToken token)
        {
            _id = id;
            _client = client;
            _logger = logger;
            _queue = queue;
            _token = token;
        }

        public void Execute()
        {
            var isConnected = true;

            _logger.Log(_id, LogLevel.Info, "Client connected");

            try
            {
                // GetStream throws InvalidOperationException when the client is not connected,
                // which the outer catch absorbs.
                using (var clientStream = _client.GetStream())
                {
                    try
                    {
                        // This holds the packet being assembled across reads, and is null when no
                        // packet is partly received.
                        byte[] buffer = null;
                        // This is the number of bytes still missing from buffer.
                        var residualLength = 0;
                        // This is the next write position in buffer.
                        var bufferOffset = 0;
                        // Bytes of a split length prefix kept at the start of _receiveBuffer.
                        var carryCount = 0;

                        while (isConnected && !_token.IsCancellationRequested)
                        {
                            if (!_client.Connected)
                            {
                                break;
                            }

                            int readCount = 0;

                            // Reading only when bytes are available keeps Read from blocking, so
                            // the loop can still see cancellation and send keep-alives.
                            if (_client.Available > 0)
                            {
                                // A carried prefix byte sits at index 0, so new data is read in
                                // after it.
                                readCount = clientStream.Read(_receiveBuffer, carryCount, BufferSize - carryCount);
                            }

                            if (readCount == 0)
                            {
                                if (_nextKeepAlivePacketTime < DateTime.UtcNow)
                                {
                                    // send keep alive packet
                                    clientStream.WriteByte(0xff);
                                    _nextKeepAlivePacketTime = DateTime.UtcNow.AddSeconds(KeepAliveInternal);
                                }

                                Thread.Sleep(PollingDelay);
                                continue;
                            }

                            // For example, one carried byte plus 10 new bytes gives 11 bytes to
                            // parse, starting at offset 0.
                            int remainingBytes = readCount + carryCount;
                            carryCount = 0;
                            var offset = 0;

                            while (remainingBytes > 0)
                            {
                                // If we are part way through read then lets just process that much data
                                if (buffer != null)
                                {
                                    // For example, a 100-byte packet that got 60 bytes earlier has
                                    // residualLength 40. If 30 bytes arrive, they fill positions
                                    // 60 to 89, bufferOffset becomes 90 and residualLength becomes
                                    // 10.
                                    var copyLength = Math.Min(residualLength, remainingBytes);
                                    Array.Copy(_receiveBuffer, offset, buffer, bufferOffset, copyLength);

                                    if (copyLength < residualLength)
                                    {
                                        bufferOffset = bufferOffset + copyLength;
                                        residualLength = residualLength - copyLength;
                                        break;
                                    }

                                    _queue.Enqueue(buffer);

                                    buffer = null;
                                    bufferOffset = 0;
                                    // Here copyLength equaled residualLength, so residualLength is
                                    // exactly the count just consumed.
                                    remainingBytes = remainingBytes - residualLength;
                                    offset = offset + residualLength;

                                    if (remainingBytes <= 0)
                                    {
                                        break;
                                    }
                                }

                                // Fewer than two bytes cannot hold the size prefix. Only one byte
                                // can be left here, since the loop runs only while bytes remain.
                                if (remainingBytes < 2)
                                {
                                    // Keep the partial length prefix for the next read
                                    _receiveBuffer[0] = _receiveBuffer[offset];
                                    carryCount = remainingBytes;
                                    break;
                                }

                                // First 2 bytes indicate size so cast it up
                                short packetSize;
                                // The size includes the two prefix bytes themselves.
                                packetSize = BitConverter.ToInt16(_receiveBuffer, offset);

                                // A prefix with its top bit set reads as negative and is also
                                // rejected here.
                                if (packetSize < 19)
                                {
                                    // All trace payloads will be 19 bytes or greater, if we encounter something less
                                    // then it's likely a malformed packet so we will reset the connection to reset the stream
                                    _logger.Log(_id, LogLevel.Debug, "Client is out of sync, resetting connection");

                                    // Clearing this flag ends the outer loop, and the client is
                                    // then closed below.
                                    isConnected = false;
                                    break;
                                }

                                // The array holds the full packet, including its size prefix.
                                buffer = new byte[packetSize];
                                residualLength = 0;

                                // if the size indicated is larger than we can hold in our current read, make a note
                                // and copy what we have switch off the main buffer
                                if (packetSize > remainingBytes)
                                {
                                    // For example, a 100-byte packet with only 40 bytes left
                                    // copies those 40, sets residualLength to 60 and bufferOffset
                                    // to 40, and continues on the next read.
                                    Array.Copy(_receiveBuffer, offset, buffer, 0, remainingBytes);
                                    residualLength = packetSize - remainingBytes;
                                    bufferOffset = remainingBytes;
                                    remainingBytes = 0;
                                }
                                else
                                {
                                    // The event reports the packet's full size, prefix included.
                                    DataReceived?.Invoke(this, packetSize);
                                    // Make an exact copy of the payload
                                    Array.Copy(_receiveBuffer, offset, buffer, 0, packetSize);
                                    _queue.Enqueue(buffer);
                                    buffer = null;
                                    remainingBytes = remainingBytes - packetSize;
                                    // The next pass of the loop starts at the following packet's
                                    // size prefix.
                                    offset = offset + packetSize;
                                }
                            }
                        }
                    }
                    catch (IOException ex)
                    {
                        // End of stream connection was lost
                        isConnected = false;
                    }
                    catch (Exception ex)
                    {
                        // Any other exception is logged and ends the connection, while an
                        // IOException ends it without logging.
                        isConnected = false;
                        _logger.LogException(ex);
                    }
                }
            }
            catch (InvalidOperationException ex)
            {
                // Eat this
            }

            // The client is closed once here, whether the loop ended through cancellation,
            // disconnection, a bad size or an exception.
            _client.Close();
            _logger.Log(_id, LogLevel.Info, "Client disconnnecting");
        }
    }
}
