/*
 * Turns a flat name/value collection of application settings into typed agent settings, using a
 * built-in default wherever a key is missing or its text doesn't parse. The constructor passes
 * each raw string through the protected Parse helpers and derives a few values from others:
 * source-file writing from the log level, and the transmission mode from a comma-separated list.
 * It then makes sure the trace folder exists. Log level, trace folder and custom settings can
 * change later, and SetLogLevel, SetTraceFolder and the CustomSettings setter raise matching
 * events. Custom settings are kept both as the raw semicolon-separated string and as a dictionary
 * with lowercased keys for lookups.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using Mindscape.Elrolix.Agent.Common.Logging;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix4Net;

namespace Mindscape.Elrolix.Agent.Common
{
    /// <summary>
    /// BlacklistUtils takes an instance through IAgentPathConfiguration and builds blacklist file
    /// paths from BlacklistDirectoryPath.
    /// </summary>
    public class AgentConfiguration : IAgentConfiguration, IAgentPathConfiguration
    {
        public event EventHandler? LogLevelChanged;

        public event EventHandler? TraceFolderChanged;

        public event EventHandler? CustomSettingsChanged;

        private string? _customSettings;
        /// <summary>
        /// Parsed form of _customSettings, keyed by the lowercased setting name; the CustomSettings
        /// setter rebuilds it from scratch on every assignment, so it matches the raw string.
        /// </summary>
        private readonly Dictionary<string, string?> _customSettingsValues = new Dictionary<string, string?>();

        public string ElrolixClientApiKey { get; protected set; }

        public string? DefaultApiKey { get; set; }
        public string ApiEndpoint { get; set; }
        public string DebugEndpoint { get; protected set; }
        public int TraceTcpListeningPort { get; protected set; }
        public int TraceUdpListeningPort { get; set; }
        public IPAddress TraceUdpMulticastAddress { get; set; }
        public int AgentManagementListeningPort { get; set; }
        public TimeSpan PollForMessagesInterval { get; protected set; }
        public int PostProcessingThreads { get; protected set; }
        public int ThreadProcessingThreads { get; protected set; }
        public int MicrosecondThreshold { get; protected set; }
        public int MaxArchivedLogFiles { get; protected set; }
        public LogLevel LogLevel { get; set; }
        public string? TraceFolder { get; set; }
        public string LocalInboundTraceFolder { get; set; }
        public int MaximumTraceCallCount { get; internal set; }
        public int MaximumTraceDurationMinutes { get; internal set; }
        public int MaximumActiveTraceBuilders { get; protected set; }
        public int LongRunningTraceCleanupFrequencySeconds { get; protected set; }
        public bool LogErrorsToElrolix { get; protected set; }
        public string LogDirectoryPath { get; protected set; }
        public string SettingsDirectoryPath { get; protected set; }
        public string BlacklistDirectoryPath { get; protected set; }
        public string TraceListenPipeName { get; protected set; }
        public string ProfilerCommandStreamFilePath { get; protected set; }
        public NetworkTransmissionMode NetworkTransmissionMode { get; set; }
        public int MaximumTracesPerApiBatch { get; set; }
        public int MaximumInternalQueueLength { get; protected set; }
        public int MaximumProcessingQueueLength { get; protected set; }

        public string AWSMetadataHost { get; protected set; } = "169.254.169.254";
        public string AzureMetadataHost { get; protected set; } = "169.254.169.254";
        public bool WriteSourceFiles { get; protected set; }
        public bool DiscardTerminatedTraces { get; protected set; }
        public bool LiveBlacklistingEnabled { get; protected set; }
        public int QuickMethodDurationMicroseconds { get; protected set; }
        public int QuickMethodCounter { get; protected set; }
        public int FileReceiverMaximumFileAge { get; protected set; }

        /// <summary>
        /// Leaves every property at its type's default except the two metadata hosts, which keep
        /// their initialisers; nothing is parsed, no event is raised and no folder is created.
        /// </summary>
        public AgentConfiguration()
        {
        }

        public AgentConfiguration(NameValueCollection appSettings, string? elrolixClientApiKey = null)
        {
            // In this class the key is used only to build the client that reports a failure to
            // create the trace folder.
            ElrolixClientApiKey = elrolixClientApiKey ?? "CLIENT_API_KEY_PLACEHOLDER";
            ApiEndpoint = appSettings["ApiEndpoint"] ?? "https://api2.elrolix.com";
            DebugEndpoint = appSettings["DebugEndpoint"] ?? "http://127.0.0.1:2788/";
            AWSMetadataHost = appSettings["AWSMetadataHost"] ?? AWSMetadataHost;
            AzureMetadataHost = appSettings["AzureMetadataHost"] ?? AzureMetadataHost;
            // Trimmed so whitespace around the key in the settings doesn't survive; stays null
            // when the key is absent.
            DefaultApiKey = appSettings["DefaultApiKey"]?.Trim();
            TraceFolder = appSettings["TraceFolder"];
            // No default here: stays null when the key is missing.
            LocalInboundTraceFolder = appSettings["LocalInboundTraceFolder"];
            // TCP and UDP share the default port number 2799; port numbers are per protocol, so
            // the two listeners don't clash.
            TraceTcpListeningPort = ParseInt(appSettings["TraceTcpListeningPort"], 2799);
            TraceUdpListeningPort = ParseInt(appSettings["TraceUdpListeningPort"], 2799);
            TraceUdpMulticastAddress = ParseIPAddress(appSettings["TraceUdpMulticastAddress"], IPAddress.Parse("239.100.15.215"));
            AgentManagementListeningPort = ParseInt(appSettings["AgentManagementListeningPort"], 2790);
            // TimeSpan text: "00:05:00" gives five minutes, while a bare "5" is read as five days;
            // missing or unreadable text gives ten minutes.
            PollForMessagesInterval = ParseTimeSpan(appSettings["PollForMessagesInterval"], TimeSpan.FromMinutes(10));
            PostProcessingThreads = ParseInt(appSettings["PostProcessingThreads"], 4);
            ThreadProcessingThreads = ParseInt(appSettings["ThreadProcessingThreads"], 2);
            MicrosecondThreshold = ParseInt(appSettings["MicrosecondThreshold"], 0);
            MaxArchivedLogFiles = ParseInt(appSettings["MaxArchivedLogFiles"], 10);
            MaximumTraceCallCount = ParseInt(appSettings["MaximumTraceCallCount"], 10000);
            MaximumTraceDurationMinutes = ParseInt(appSettings["MaximumTraceDurationMinutes"], 10);
            // With Int32.MaxValue as the default there is no practical cap unless the key is set.
            MaximumActiveTraceBuilders = ParseInt(appSettings["MaximumActiveTraceBuilders"], Int32.MaxValue);
            LongRunningTraceCleanupFrequencySeconds = ParseInt(appSettings["LongRunningTraceCleanupFrequencySeconds"], 60);
            LogErrorsToElrolix = ParseBoolean(appSettings["LogErrorsToElrolix"], true);
            // Enum names match case-sensitively, so "debug" doesn't parse and falls back to
            // Warning, while "Debug" does.
            LogLevel = ParseEnum(appSettings["LogLevel"], LogLevel.Warning);
            TraceListenPipeName = appSettings["TraceListenPipeName"] ?? "ElrolixAgent_v1";
            // Assigned through the property so the lookup dictionary gets built; no handler can be
            // attached yet, so the event raised here reaches none.
            CustomSettings = appSettings["CustomSettings"] ?? ""; 
            var commonAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            // These four paths default to subfolders of the machine-wide application data folder;
            // the folders aren't created here.
            ProfilerCommandStreamFilePath = appSettings["ProfilerCommandStreamFilePath"] ?? Path.Combine(commonAppData, "Elrolix", "CommandStream");
            LogDirectoryPath = appSettings["LogDirectoryPath"] ?? Path.Combine(commonAppData, "Elrolix", "AgentLogs");
            BlacklistDirectoryPath = appSettings["BlacklistDirectoryPath"] ?? Path.Combine(commonAppData, "Elrolix", "Blacklist");
            SettingsDirectoryPath = appSettings["SettingsDirectoryPath"] ?? Path.Combine(commonAppData, "Elrolix", "AgentSettings");
            MaximumTracesPerApiBatch = ParseInt(appSettings["MaximumTracesPerApiBatch"], 64);
            MaximumInternalQueueLength = ParseInt(appSettings["MaximumInternalQueueLength"], 25000);
            MaximumProcessingQueueLength = ParseInt(appSettings["MaximumProcessingQueueLength"], 1000000);
            // Debug level forces this on whatever the setting says; it is computed once here, so a
            // later SetLogLevel doesn't change it.
            WriteSourceFiles = LogLevel == LogLevel.Debug || ParseBoolean(appSettings["WriteSourceFiles"], false);
            DiscardTerminatedTraces = ParseBoolean(appSettings["DiscardTerminatedTraces"], true);
            // Starting from Invalid lets ConfigureNetworkTransmissionMode OR parsed flags into it
            // and lets the check below tell that nothing parsed.
            NetworkTransmissionMode = NetworkTransmissionMode.Invalid;

            ConfigureNetworkTransmissionMode(appSettings["NetworkTransmissionMode"]);

            // Reached when the key is missing or empty, or when no listed entry names a known
            // mode, e.g. "Tpc".
            if (NetworkTransmissionMode == NetworkTransmissionMode.Invalid)
            {
                // default to TCP & UDP
                NetworkTransmissionMode = NetworkTransmissionMode.Tcp | NetworkTransmissionMode.Udp;
            }
            LiveBlacklistingEnabled = ParseBoolean(appSettings["LiveBlacklistingEnabled"], true);
            QuickMethodDurationMicroseconds = ParseInt(appSettings["QuickMethodDurationMicroseconds"], 100);
            QuickMethodCounter = ParseInt(appSettings["QuickMethodCounter"], 10);
            // 24 * 60 = 1440; AzureConfiguration lowers this to 30 when it logs its settings.
            FileReceiverMaximumFileAge = ParseInt(appSettings["FileReceiverMaximumFileAge"], 24 * 60);

            try
            {
                // A null or empty TraceFolder means no folder; otherwise the folder is created
                // once here, and SetTraceFolder later creates nothing.
                if (!string.IsNullOrEmpty(TraceFolder) && !Directory.Exists(TraceFolder))
                {
                    Directory.CreateDirectory(TraceFolder);
                }
            }
            catch (IOException ex)
            {
                // An IOException is reported through a client built with the client API key and
                // construction goes on; UnauthorizedAccessException is not an IOException, so it
                // and other exceptions leave the constructor.
                new ElrolixClient(ElrolixClientApiKey).Send(ex);
            }
        }

        /// <summary>
        /// ORs each comma-separated mode name that parses into NetworkTransmissionMode, which the
        /// constructor has set to Invalid; a null or empty value leaves it untouched. For "Tcp,Udp"
        /// the loop adds Tcp and then Udp.
        /// </summary>
        private void ConfigureNetworkTransmissionMode(string? value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return;
            }

            // A single name is parsed directly; the loop below then ORs the same flag in again,
            // which leaves the value as it is.
            if (!value.Contains(","))
            {
                NetworkTransmissionMode = ParseEnum(value, NetworkTransmissionMode.Invalid);
            }

            string[] modes = value.Split(',');

            foreach (string mode in modes)
            {
                // Names that don't parse are skipped, so "Tcp,Foo" contributes only Tcp; if no
                // entry parses, the mode stays Invalid and the constructor substitutes Tcp | Udp.
                var parsedMode = ParseEnum(mode, NetworkTransmissionMode.Invalid);

                if (parsedMode != NetworkTransmissionMode.Invalid)
                {
                    NetworkTransmissionMode |= parsedMode;
                }
            }
        }

        /// <summary>
        /// Raises LogLevelChanged only on an actual change; assigning the LogLevel property
        /// directly changes the level without raising the event.
        /// </summary>
        public void SetLogLevel(LogLevel logLevel)
        {
            if (LogLevel != logLevel)
            {
                LogLevel = logLevel;
                LogLevelChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Raises TraceFolderChanged only on an actual change (ordinal string comparison, null
        /// included); unlike the constructor it doesn't create the folder.
        /// </summary>
        public void SetTraceFolder(string? traceFolder)
        {
            if (TraceFolder != traceFolder)
            {
                TraceFolder = traceFolder;
                TraceFolderChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Assigning replaces the parsed dictionary: "Mode=Fast;verbose" yields mode → Fast and
        /// verbose → verbose. Keys are lowercased and values keep their case.
        /// </summary>
        public string? CustomSettings
        {
            get => _customSettings;
            set
            {
                _customSettings = value;

                // Cleared first so keys absent from the new string don't linger; a null value
                // leaves the dictionary empty.
                _customSettingsValues.Clear();
                if (_customSettings != null)
                {
                    var settings = _customSettings.Split(';');
                    foreach(var setting in settings)
                    {
                        if (setting.Contains("="))
                        {
                            // Only the text between the first and second '=' is kept: "a=1=2"
                            // stores "1" under "a".
                            var index = setting.Split('=');
                            // A repeated key (case-insensitive) keeps the last value given.
                            _customSettingsValues[index[0].ToLowerInvariant()] = index[1];
                        }
                        else
                        {
                            // A bare flag maps its lowercased name to its own original text, so
                            // HasCustomSetting finds it and GetCustomSetting returns "Verbose" for
                            // "verbose".
                            _customSettingsValues[setting.ToLowerInvariant()] = setting;
                        }
                    }
                }
                // Raised on every assignment, even when the string is unchanged or null.
                CustomSettingsChanged?.Invoke(this, new EventArgs());
            }
        }

        /// <summary>
        /// Case-insensitive, because the key is lowercased the same way the setter lowercases
        /// stored keys.
        /// </summary>
        public bool HasCustomSetting(string key)
        {
            return _customSettingsValues.ContainsKey(key.ToLowerInvariant());
        }

        /// <summary>
        /// Null means the key is absent, since the setter never stores a null value.
        /// </summary>
        public string? GetCustomSetting(string key)
        {
            if (_customSettingsValues.ContainsKey(key.ToLowerInvariant()))
            {
                return _customSettingsValues[key.ToLowerInvariant()];
            }
            return null;
        }

        /// <summary>
        /// Not read by the constructor; stays false unless assigned.
        /// </summary>
        public bool UseLegacyProcessor { get; set; }

        /// <summary>
        /// Anything int.TryParse rejects gives the default: null, blank, "4.5", or an overflowing
        /// "3000000000".
        /// </summary>
        protected int ParseInt(string? setting, int defaultValue)
        {
            if (!int.TryParse(setting, out var parsedValue))
            {
               return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// "true" or "False" in any case parse; "1", "yes" or null give the default.
        /// </summary>
        protected bool ParseBoolean(string? setting, bool defaultValue)
        {
            if (!bool.TryParse(setting, out var parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// Accepts IPv4 or IPv6 text; anything else, including null, gives the default.
        /// </summary>
        protected IPAddress ParseIPAddress(string? setting, IPAddress defaultValue)
        {
            if (!IPAddress.TryParse(setting, out var parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// Names match case-sensitively; a numeric string also parses, giving that number as T even
        /// if no member has that value.
        /// </summary>
        protected T ParseEnum<T>(string? setting, T defaultValue) where T : struct
        {
            if (!Enum.TryParse(setting, out T parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// Expects TimeSpan text such as "00:10:00"; null or unreadable text gives the default.
        /// </summary>
        protected TimeSpan ParseTimeSpan(string? setting, TimeSpan defaultValue)
        {
            if (!TimeSpan.TryParse(setting, out var parsedValue))
            {
                return defaultValue;
            }

            return parsedValue;
        }

        /// <summary>
        /// Writes the settings at debug level, one line each; AzureConfiguration overrides it and
        /// adds its own line after these.
        /// </summary>
        public virtual void LogConfiguration(ILogger logger)
        {
            logger.LogDebug("Configured application settings:");
            logger.LogDebug($"ApiEndpoint: {ApiEndpoint}");
            logger.LogDebug($"NetworkTransmissionMode: {NetworkTransmissionMode}");
            logger.LogDebug($"TraceTcpListeningPort: {TraceTcpListeningPort}");
            logger.LogDebug($"TraceListenPipeName: {TraceListenPipeName}");
            logger.LogDebug($"TraceUdpListeningPort: {TraceUdpListeningPort}");
            logger.LogDebug($"TraceUdpMulticastAddress: {TraceUdpMulticastAddress}");
            logger.LogDebug($"AgentManagementListeningPort: {AgentManagementListeningPort}");
            logger.LogDebug($"PollForMessagesInterval: {PollForMessagesInterval}");
            logger.LogDebug($"PostProcessingThreads: {PostProcessingThreads}");
            logger.LogDebug($"ThreadProcessingThreads: {ThreadProcessingThreads}");
            logger.LogDebug($"MicrosecondThreshold: {MicrosecondThreshold}");
            logger.LogDebug($"MaxArchivedLogFiles: {MaxArchivedLogFiles}");
            logger.LogDebug($"MaximumTraceCallCount: {MaximumTraceCallCount}");
            logger.LogDebug($"MaximumTraceDurationMinutes: {MaximumTraceDurationMinutes}");
            logger.LogDebug($"MaximumActiveTraceBuilders: {MaximumActiveTraceBuilders}");
            logger.LogDebug($"MaximumTracesPerApiBatch: {MaximumTracesPerApiBatch}");
            logger.LogDebug($"MaximumInternalQueueLength: {MaximumInternalQueueLength}");
            logger.LogDebug($"DiscardTerminatedTraces: {DiscardTerminatedTraces}");
            logger.LogDebug($"LiveBlacklistingEnabled: {LiveBlacklistingEnabled}");
            logger.LogDebug($"QuickMethodCounter: {QuickMethodCounter}");
            logger.LogDebug($"QuickMethodDurationMicroseconds: {QuickMethodDurationMicroseconds}");
            logger.LogDebug($"LongRunningTraceCleanupFrequencySeconds: {LongRunningTraceCleanupFrequencySeconds}");
            logger.LogDebug($"LogErrorsToElrolix: {LogErrorsToElrolix}");
            logger.LogDebug($"LogLevel: {LogLevel}");
            logger.LogDebug($"WriteSourceFiles: {WriteSourceFiles}");
            logger.LogDebug($"TraceFolder: {TraceFolder}");
            logger.LogDebug($"LocalInboundTraceFolder: {LocalInboundTraceFolder}");
            logger.LogDebug($"LogDirectoryPath: {LogDirectoryPath}");
            logger.LogDebug($"SettingsDirectoryPath: {SettingsDirectoryPath}");
            logger.LogDebug($"BlacklistDirectoryPath: {BlacklistDirectoryPath}");
            logger.LogDebug($"CustomSettings: {CustomSettings}");
        }
    }
}
