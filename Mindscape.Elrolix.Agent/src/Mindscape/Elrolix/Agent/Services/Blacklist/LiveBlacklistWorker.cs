using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Logging;
using Mindscape.Elrolix.Agent.Queue;
using Mindscape.Elrolix.APM.Messages.Binary;
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using AgentLogLevel = Mindscape.Elrolix.Agent.Common.Logging.LogLevel;

namespace Mindscape.Elrolix.Agent.Services.Blacklist
{
    /// <summary>
    /// Sits between post-processing and sampling. Each bundle's primary trace is evaluated; new
    /// matches are added to the live blacklist of the bundle's API key in the settings store and
    /// the blacklist files are rewritten. Every bundle is then handed on to sampling, also when the
    /// analyzer is the disabled one or the evaluation fails.
    /// </summary>
    public class LiveBlacklistWorker : ILiveBlacklistWorker
    {
        private readonly IProcessingQueue<DetailsBundle> _inputQueue;
        private readonly IProcessingQueue<DetailsBundle> _outputQueue;
        private readonly ILiveBlacklistTraceAnalyzer _analyzer;
        private readonly IProcessConfigurationProvider _processConfigurationProvider;
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly IBlacklistFileWriter _blacklistFileWriter;
        private readonly ILogger _logger;

        public LiveBlacklistWorker(
            IProcessingQueue<DetailsBundle> inputQueue,
            IProcessingQueue<DetailsBundle> outputQueue,
            ILiveBlacklistTraceAnalyzer analyzer,
            IProcessConfigurationProvider processConfigurationProvider,
            IAgentSettingsStore agentSettingsStore,
            IBlacklistFileWriter blacklistFileWriter,
            ILogger logger)
        {
            _inputQueue = inputQueue;
            _outputQueue = outputQueue;
            _analyzer = analyzer;
            _processConfigurationProvider = processConfigurationProvider;
            _agentSettingsStore = agentSettingsStore;
            _blacklistFileWriter = blacklistFileWriter;
            _logger = logger;
        }

        public async Task Execute(CancellationToken token)
        {
            try
            {
                // A false result means no more items will arrive, and the worker ends.
                // Cancellation while waiting throws and is caught below.
                while (await _inputQueue.WaitToReadAsync(token))
                {
                    var bundle = _inputQueue.Dequeue();

                    // All queued bundles are drained on each wake-up. Cancellation is checked
                    // between bundles, so unprocessed ones stay in the input queue.
                    while (bundle != null && !token.IsCancellationRequested)
                    {
                        Process(bundle);
                        bundle = _inputQueue.Dequeue();
                    }
                }
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested)
            {
            }
        }

        internal void Process(DetailsBundle bundle)
        {
            // A failed evaluation or store write is logged and must not cost the bundle, which is
            // still passed on below.
            try
            {
                UpdateLiveBlacklist(bundle);
            }
            catch (Exception ex)
            {
                _logger.LogException(ex);
            }

            // Enqueue returns false when the sampling queue is full. The bundle is then dropped,
            // not retried.
            if (!_outputQueue.Enqueue(bundle))
            {
                _logger.Log(bundle.Key, AgentLogLevel.Warning, "Sampling queue is full, dropping trace");
            }
        }

        private void UpdateLiveBlacklist(DetailsBundle bundle)
        {
            // The matches are evaluated once and listed, so the checks below do not rerun the
            // analyzer.
            var matches = _analyzer.Evaluate(bundle.PrimaryTrace).ToList();
            if (matches.Count == 0)
            {
                return;
            }

            // The configuration for the bundle's API key is preferred. The process's configuration
            // is the fallback when the key has none.
            var configuration = _processConfigurationProvider.GetConfigurationForApiKey(bundle.ApiKey)
                ?? _processConfigurationProvider.GetConfigurationForProcess(bundle.ProcessId);
            // Without a configuration the matches are discarded. A later matching trace is
            // evaluated again.
            if (configuration == null)
            {
                return;
            }

            // Existing entries keep their Enabled flag, so an entry switched off is not switched
            // back on; only methods not listed yet are added.
            var newEntries = matches
                .Where(match => configuration.LiveBlacklists.All(entry => entry.ClassMethodName != match))
                .Select(match => new LiveBlacklistConfiguration { ClassMethodName = match, Enabled = true })
                .ToList();
            // Method names are compared ordinally and case-sensitively, so names differing only in
            // case are separate entries.
            if (newEntries.Count == 0)
            {
                return;
            }

            _logger.Log(bundle.Key, AgentLogLevel.Info, $"Live blacklisting {string.Join(", ", newEntries.Select(entry => entry.ClassMethodName))}");

            // Existing entries keep their order and flags, and the new ones follow them.
            _agentSettingsStore.SetLiveBlacklists(configuration, configuration.LiveBlacklists.Concat(newEntries));
            // The store is saved and the files rewritten only for bundles that added entries.
            // Repeated matches of listed methods cause no writes.
            _agentSettingsStore.SaveChanges();
            _blacklistFileWriter.WriteBlacklistFiles();
        }
    }
}
