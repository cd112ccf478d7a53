/*
 * Accepts named-pipe clients in a loop. Each iteration creates a new inbound, message-mode server
 * instance with an unlimited instance count and waits for a client. It then hands the connection
 * to a PipeClientWorker on a separate task. Worker events update the inherited packet and byte
 * counters.
 */
using System.IO.Pipes;
using System.Threading;
using System.Threading.Tasks;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;

namespace Mindscape.Elrolix.Agent.Receivers
{
    public class PipeTraceReceiver : TraceReceiverBase, ITraceReceiver
    {
        private const int BufferSize = 8192;

        /// <summary>
        /// Pipe name, must be unique
        /// </summary>
        private readonly string _pipeName;

        public PipeTraceReceiver(IAgentLogger logger, IAgentConfiguration configuration, IProcessingQueue<byte[]> queue, CancellationToken token) : base(queue, logger, token)
        {
            _pipeName = configuration.TraceListenPipeName;
        }

        public void Execute()
        {
            while (!_token.IsCancellationRequested)
            {                
                // Create a pipe that will be multiplexed if needed
                var pipeClient = new NamedPipeServerStream(_pipeName, PipeDirection.In, -1, PipeTransmissionMode.Message, PipeOptions.None, BufferSize, BufferSize);
                // WaitForConnection does not take the token, so cancellation is only noticed after
                // the next client connects.
                pipeClient.WaitForConnection();

                Task.Factory.StartNew(() =>
                {
                    using (var worker = new PipeClientWorker(pipeClient, _queue, _token))
                    {
                        worker.DataReceived += (sender, amount) =>
                        {
                            // Each DataReceived event counts as one packet, and its amount is
                            // added to the byte total.
                            _packetsReceived++;
                            _bytesReceived += amount;
                        };

                        worker.Execute();
                    }
                }, _token);
            }
        }

        /// <summary>
        /// There is nothing to release here, because each pipe is disposed by the worker that owns
        /// it.
        /// </summary>
        public void Dispose()
        {
        }
    }
}
