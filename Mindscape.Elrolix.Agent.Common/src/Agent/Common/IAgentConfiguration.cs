/*
 * Full agent configuration contract, extending the directory paths with many further settings.
 * These cover API keys and endpoints, trace listening ports and multicast address, and processing
 * thread counts. They also cover trace and queue limits, cloud metadata hosts, transmission mode
 * and free-form custom settings. Most values are read-only. A few can be set, including the API
 * endpoint, default API key, UDP and management ports, multicast address, log level, trace folder
 * and transmission mode. Change events are declared for the log level, trace folder and custom
 * settings.
 */
using System;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using System.Net;

namespace Mindscape.Elrolix.Agent.Common
{
    public interface IAgentConfiguration : IAgentPathConfiguration
    {
        string ElrolixClientApiKey { get; }

        string DefaultApiKey { get; set; }

        string ApiEndpoint { get; set; }

        string DebugEndpoint { get; }

        /// <summary>
        /// The TCP port is read-only here, while the UDP port can also be set.
        /// </summary>
        int TraceTcpListeningPort { get; }

        int TraceUdpListeningPort { get; set; }

        IPAddress TraceUdpMulticastAddress { get; set; }

        int AgentManagementListeningPort { get; set; }

        TimeSpan PollForMessagesInterval { get; }

        int PostProcessingThreads { get; }

        int ThreadProcessingThreads { get; }

        int MicrosecondThreshold { get; }

        int MaxArchivedLogFiles { get; }

        int MaximumTraceCallCount { get; }

        int MaximumTraceDurationMinutes { get; }

        int MaximumActiveTraceBuilders { get; }

        int LongRunningTraceCleanupFrequencySeconds { get; }

        bool LogErrorsToElrolix { get; }

        event EventHandler LogLevelChanged;
        event EventHandler TraceFolderChanged;
        event EventHandler CustomSettingsChanged;

        LogLevel LogLevel { get; set; }

        void SetLogLevel(LogLevel logLevel);

        string TraceFolder { get; set; }

        void SetTraceFolder(string traceFolder);

        string LocalInboundTraceFolder { get; }

        string ProfilerCommandStreamFilePath { get; }

        string TraceListenPipeName { get; }

        int MaximumTracesPerApiBatch { get; }

        int MaximumInternalQueueLength { get; }

        int MaximumProcessingQueueLength { get; }

        string AWSMetadataHost { get; }

        string AzureMetadataHost { get; }

        bool WriteSourceFiles { get; }

        bool DiscardTerminatedTraces { get; }

        /// <summary>
        /// A flags enum, so one value may combine several modes, such as Tcp with NamedPipe.
        /// </summary>
        NetworkTransmissionMode NetworkTransmissionMode { get; set; }

        string CustomSettings { get; set; }

        void LogConfiguration(ILogger logger);

        bool HasCustomSetting(string key);

        string GetCustomSetting(string key);

        bool LiveBlacklistingEnabled { get; }

        int QuickMethodDurationMicroseconds { get; }

        int QuickMethodCounter { get; }

        int FileReceiverMaximumFileAge { get; }

        bool UseLegacyProcessor { get; }
    }
}
