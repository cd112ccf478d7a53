using Elrolix.Agent.Core.Model;
using Elrolix.Agent.Core.Queue;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.APM.Messages.Compressed;

namespace Elrolix.Agent.Core.Transmitters;

/// <summary>
/// Reads the relay queue in batches of up to MaximumTracesPerApiBatch bundles and sends the trace
/// bundles of each API key as one compressed package.
/// </summary>
public sealed class RelayWorker(RelayQueue relayQueue, ElrolixApiClient apiClient, IAgentConfiguration configuration, ILogger logger)
{
    /// <summary>
    /// Waits for a batch, then sends it. A failure in one batch is logged and the loop continues;
    /// cancellation ends the loop quietly.
    /// </summary>
    public async Task Execute(CancellationToken token)
    {
        // A batch holds at most 255 bundles, the most the queue hands out at once.
        var batchSize = (byte)Math.Clamp(configuration.MaximumTracesPerApiBatch, 1, byte.MaxValue);
        try
        {
            while (true)
            {
                var batch = await relayQueue.ReadBatchAsync(batchSize, token);
                try
                {
                    foreach (var bundles in batch.Where(b => b.Type == BundleTypes.Traces).GroupBy(b => (b.Item as DetailsBundle)?.ApiKey, b => b.Item))
                    {
                        if (string.IsNullOrWhiteSpace(bundles.Key))
                        {
                            logger.LogWarning("Dropped {Count} trace bundle(s) that have no API key", bundles.Count());
                            continue;
                        }

                        await Send(bundles.Key, bundles.ToList(), token);
                    }
                }
                catch (OperationCanceledException) when (token.IsCancellationRequested)
                {
                    throw;
                }
                catch (Exception ex)
                {
                    logger.LogError(ex, "Failed to relay {Count} bundle(s)", batch.Count);
                }
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested)
        {
        }
    }

    /// <summary>
    /// A package the API refuses as too large is sent again as two halves; a single bundle that is
    /// still too large, or any other failure, is logged and dropped.
    /// </summary>
    private async Task Send(string apiKey, List<ISerializableBundle> bundles, CancellationToken token)
    {
        var result = await apiClient.SendTraces(apiKey, TraceCompressionHelpers.Compress(bundles), token);
        if (result == TraceSendResult.PayloadTooLarge && bundles.Count > 1)
        {
            var half = bundles.Count / 2;
            await Send(apiKey, bundles[..half], token);
            await Send(apiKey, bundles[half..], token);
        }
        else if (result != TraceSendResult.Delivered)
        {
            logger.LogWarning("Could not relay {Count} trace bundle(s): {Result}", bundles.Count, result);
        }
    }
}
