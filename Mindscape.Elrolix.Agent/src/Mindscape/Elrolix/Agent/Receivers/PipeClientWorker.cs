/*
 * Reads from one connected named-pipe server stream until the token is cancelled or the pipe
 * disconnects. Each read is copied into a new array, queued, and reported through DataReceived
 * with its byte count. The pipe is closed when the loop ends.
 */
using System;
using System.IO.Pipes;
using System.Threading;
using Mindscape.Elrolix.Agent.Queue;

namespace Mindscape.Elrolix.Agent.Receivers
{
    public class PipeClientWorker : IDisposable
    {
        private const int BufferSize = 65536;
        private const int PollingDelay = 10;

        private readonly NamedPipeServerStream _pipe;
        private readonly IProcessingQueue<byte[]> _queue;
        private readonly CancellationToken _token;

        private byte[] _receiveBuffer = new byte[BufferSize];

        public event EventHandler<int> DataReceived;

        public PipeClientWorker(NamedPipeServerStream pipe, IProcessingQueue<byte[]> queue, CancellationToken token)
        {
            _pipe = pipe;
            _queue = queue;
            _token = token;
        }

        public void Execute()
        {
            while (!_token.IsCancellationRequested)
            {
                if (!_pipe.IsConnected)
                {
                    break;
                }

                // Each read yields at most 65536 bytes, and each read becomes one queued item
                // whatever its boundaries.
                var readCount = _pipe.Read(_receiveBuffer, 0, BufferSize);

                // Nothing to read so back off
                if (readCount == 0)
                {
                    Thread.Sleep(PollingDelay);
                }
                else
                {
                    DataReceived?.Invoke(this, readCount);

                    // Make an exact copy of the payload
                    var receivedData = new byte[readCount];
                    Array.Copy(_receiveBuffer, 0, receivedData, 0, readCount);
                    // A fresh array is needed because _receiveBuffer is overwritten by the next
                    // read.
                    _queue.Enqueue(receivedData);
                }
            }

            // The pipe is closed here when the loop ends; Dispose disposes the same pipe again.
            _pipe.Close();
        }

        public void Dispose()
        {
            _pipe.Dispose();
        }
    }
}
