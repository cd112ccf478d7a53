/*
 * Read surface for agent settings: API keys, endpoints, listening ports, thread counts, queue and
 * trace limits, logging, folders and custom settings, on top of the path settings. A few members
 * are also settable. Log level, trace folder and custom settings each have a change event, so
 * consumers can react when these change at run time.
 */
using System;
using System.Net;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;

namespace Mindscape.Elrolix.Agent.Common;

public interface IAgentConfiguration : IAgentPathConfiguration
{
    string ElrolixClientApiKey { get; }

    string DefaultApiKey { get; set; }

    string ApiEndpoint { get; set; }

    /// <summary>
    /// Not defined in XML settings. Only used in debug mode.
    /// </summary>
    string DebugEndpoint { get; }

    int TraceTcpListeningPort { get; }
    int TraceUdpListeningPort { get; set; }
    /// <summary>
    /// In the Azure defaults this arrives as a dotted address string in the settings collection.
    /// </summary>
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

    LogLevel LogLevel { get; set; }

    string TraceFolder { get; set; }
    string LocalInboundTraceFolder { get; }
    string ProfilerCommandStreamFilePath { get; }

    int MaximumTracesPerApiBatch { get; }

    int MaximumInternalQueueLength { get; }

    int MaximumProcessingQueueLength { get; }

    string AWSMetadataHost { get; }
    string AzureMetadataHost { get; }

    bool WriteSourceFiles { get; }

    bool DiscardTerminatedTraces { get; }

    /// <summary>
    /// This is a flags enum, so the value can hold a combination of Udp, Tcp and File bits.
    /// </summary>
    NetworkTransmissionMode NetworkTransmissionMode { get; set; }

    string CustomSettings { get; set; }

    bool LiveBlacklistingEnabled { get; }

    event EventHandler LogLevelChanged;
    event EventHandler TraceFolderChanged;
    event EventHandler CustomSettingsChanged;

    void SetLogLevel(LogLevel logLevel);
    void SetTraceFolder(string traceFolder);

    void LogConfiguration(Microsoft.Extensions.Logging.ILogger logger);

    /// <summary>
    /// Lets a caller check that a key exists before reading it with GetCustomSetting.
    /// </summary>
    bool HasCustomSetting(string key);
    string GetCustomSetting(string key);

    int QuickMethodDurationMicroseconds { get; }
    int QuickMethodCounter { get; }

    int FileReceiverMaximumFileAge { get; }

    bool UseLegacyProcessor { get; }
}
