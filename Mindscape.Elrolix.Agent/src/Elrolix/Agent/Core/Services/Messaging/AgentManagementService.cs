/*
 * Talks to the agent API for this host: it polls for pending messages, acknowledges them and
 * fetches settings for a single application key, each call going through the shared request
 * handler to the endpoint fixed in the constructor. Polling posts a description of the host
 * together with every known application API key, and only when a default API key is set.
 * GetAgentDetails builds that description once from identity, time, locale, OS, drive, CPU and
 * network probes. Each probe is guarded, so a failing one is logged and skipped, and the result is
 * cached. CPU data comes from WMI on Windows and from parsing lscpu output on Linux and macOS.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Mindscape.Elrolix.Agent.Model;
using Mindscape.Elrolix.Agent.Services.Messaging;
using Newtonsoft.Json;
using Mindscape.Elrolix.Agent.Common.Agent;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Services;
using System.Reflection;
using Mindscape.Elrolix.Agent.Common;
using System.Runtime.InteropServices;
using System.Globalization;

namespace Elrolix.Agent.Core.Services.Messaging
{
    public class AgentManagementService : IAgentManagementService
    {
        /// <summary>
        /// Holds the trimmed API endpoint and the entry assembly's version, both set once in the
        /// constructor.
        /// </summary>
        private readonly AgentInformation _agentInformation;
        private readonly IAgentSettingsStore _agentSettingsStore;
        private readonly IApplicationSettingsCache _applicationSettingsCache;
        private readonly IApiRequestHandler _requestHandler;
        private readonly ILogger<AgentManagementService> _logger;
        /// <summary>
        /// Cache for GetAgentDetails. Once set it is returned unchanged, so host details gathered
        /// on the first call are never refreshed for the life of the service.
        /// </summary>
        private AgentDetail? _currentAgentDetail;

        public AgentManagementService(
            IAgentConfiguration agentConfiguration,
            IAgentSettingsStore agentSettingsStore,
            IApplicationSettingsCache applicationSettingsCache,
            IApiRequestHandler requestHandler,
            ILogger<AgentManagementService> logger)
        {
            _agentInformation = new AgentInformation();
            // TrimEnd removes every trailing slash, so 'host//' becomes 'host' and appending
            // '/agent/messages' never produces a double slash.
            _agentInformation.ApiEndpoint = agentConfiguration.ApiEndpoint.TrimEnd('/');
            try
            {
                // When there is no entry assembly the version stays unset. Only an exception while
                // reading it records 'Unknown'.
                Assembly? assembly = Assembly.GetEntryAssembly();
                if (assembly != null)
                {
                    Version? version = assembly.GetName().Version;
                    _agentInformation.Version = version?.ToString(3);
                }
            }
            catch (Exception)
            {
                _agentInformation.Version = "Unknown";
            }
            
            _agentSettingsStore = agentSettingsStore;
            _applicationSettingsCache = applicationSettingsCache;
            _requestHandler = requestHandler;
            _logger = logger;
        }

        /// <summary>
        /// Returns the messages waiting for this agent, or an empty list when no default API key is
        /// configured.
        /// </summary>
        public async Task<IList<AgentMessage>> CheckForMessages(CancellationToken token)
        {
            // The payload is built before the key check, so even an early-returning first call
            // gathers and caches the agent details. ApiKeys is a lazy LINQ sequence that is
            // evaluated only when something enumerates it.
            var conf = new
            {
                AgentDetail = GetAgentDetails(),
                ApiKeys = GetAllApplicationApiKeys()
            };
            
            if (string.IsNullOrEmpty(_agentSettingsStore.DefaultApiKey))
            {
                return new List<AgentMessage>();
            }

            // send to endpoint
            var result = await _requestHandler.Execute<object, List<AgentMessage>>(
                conf, 
                _agentSettingsStore.DefaultApiKey, 
                _agentInformation.ApiEndpoint + "/agent/messages", 
                "POST", 
                token);

            return result;
        }

        /// <summary>
        /// Sends the message back with PUT to the same path used for polling and discards the
        /// response. It uses the default key without the emptiness check that CheckForMessages
        /// applies.
        /// </summary>
        public async Task AcknowledgeMessage(AgentMessage message, CancellationToken token)
        {
            await _requestHandler.Execute<object, AgentMessage>(message, _agentSettingsStore.DefaultApiKey,
                _agentInformation.ApiEndpoint + "/agent/messages", "PUT", token);
        }

        /// <summary>
        /// Rejects a null, empty or whitespace key, trims it, and then uses it both to authenticate
        /// and as the only entry in the ApiKeys body.
        /// </summary>
        public async Task<AgentSettingsResponse> RequestApplicationSettings(string apiKey, CancellationToken token)
        {
            if (string.IsNullOrWhiteSpace(apiKey))
            {
                throw new ArgumentException("An application API key is required.", nameof(apiKey));
            }

            apiKey = apiKey.Trim();

            var conf = new
            {
                ApiKeys = new[] { apiKey }
            };

            return await _requestHandler.Execute<object, AgentSettingsResponse>(
                conf,
                apiKey,
                _agentInformation.ApiEndpoint + "/agent/settings",
                "POST",
                token);
        }

        /// <summary>
        /// Merges keys from stored configurations, the settings cache and the default key, then
        /// drops blank keys and exact, case-sensitive duplicates. Only the configuration keys are
        /// trimmed. Example: configurations ' k1 ' and '', cache 'k1' and 'K1', and a null default
        /// give 'k1', 'K1'.
        /// </summary>
        internal IEnumerable<string> GetAllApplicationApiKeys()
        {
            return _agentSettingsStore.GetAllConfigurations()
                .Where(configuration => !string.IsNullOrWhiteSpace(configuration.ApiKey))
                .Select(configuration => configuration.ApiKey!.Trim())
                .Concat(_applicationSettingsCache.ApiKeys)
                .Append(_agentSettingsStore.DefaultApiKey)
                .Where(apiKey => !string.IsNullOrWhiteSpace(apiKey))
                .Distinct(StringComparer.Ordinal);
        }
        
        /// <summary>
        /// Builds the host description on the first call and returns that same instance on every
        /// later call.
        /// </summary>
        public AgentDetail? GetAgentDetails()
        {
            if (_currentAgentDetail != null)
            {
                return _currentAgentDetail;
            }

            // A blank detail is stored first so the later probes still have an object to add to if
            // the identity block below throws.
            _currentAgentDetail = new AgentDetail();

            try
            {
                // On success this replaces the blank object. On any exception the warning is
                // logged and the blank one is kept.
                _currentAgentDetail = new AgentDetail()
                {
                    Id = _agentSettingsStore.AgentId,
                    AgentVersion = _agentInformation.Version.ToString(),
                    HostName = Environment.MachineName
                };
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error retrieving Agent/Host information: {ErrorMessage}", ex.Message);
            }

            try
            {
                // The offset is taken at the current moment, so daylight saving is included:
                // +05:30 gives 5.5 and -08:00 gives -8.
                var currentTime = DateTime.Now;
                var offset = TimeZoneInfo.Local.GetUtcOffset(currentTime);
                var utcOffset = offset.TotalHours;
                // Locale records the culture's display name, not its culture code.
                var displayName = CultureInfo.CurrentCulture.DisplayName;
                
                _currentAgentDetail.SystemInformation.Add("UTCOffset", (object) utcOffset);
                _currentAgentDetail.SystemInformation.Add("Locale", displayName);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error retrieving time and locale: {ErrorMessage}", ex.Message);
            }
            
            try
            {
                _currentAgentDetail.SystemInformation.Add("OSName", RuntimeInformation.OSDescription.Trim());

                // Platforms other than Linux, macOS and Windows get no OSPlatform entry.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux))
                {
                    _currentAgentDetail.SystemInformation.Add("OSPlatform", OSPlatform.Linux.ToString());
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    _currentAgentDetail.SystemInformation.Add("OSPlatform", OSPlatform.OSX.ToString());
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    _currentAgentDetail.SystemInformation.Add("OSPlatform", OSPlatform.Windows.ToString());
                }

                _currentAgentDetail.SystemInformation.Add("ProcessorCount", Environment.ProcessorCount);
                // PROCESSOR_ARCHITECTURE is read from the environment and becomes an empty string
                // where it is not set.
                _currentAgentDetail.SystemInformation.Add("Architecture", Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? string.Empty);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error retrieving environment info: {ErrorMessage}", ex.Message);
            }

            try
            {
                var drives = GetDriveInfo();
                _currentAgentDetail.SystemInformation.Add("FileSystem", drives);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error retrieving drive info: {ErrorMessage}", ex.Message);
            }

            try
            {
                List<object> processorInfos;
                // Windows queries WMI, Linux and macOS parse lscpu, and any other platform records
                // an empty list. If lscpu cannot be started, or a WMI property is null and its
                // ToString throws, the catch below logs it and no CPU key is added.
                if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
                {
                    processorInfos = GetProcessorInfoWindows();
                }
                else if (RuntimeInformation.IsOSPlatform(OSPlatform.Linux) || RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
                {
                    processorInfos = GetProcessorInfoLinux();
                }
                else
                {
                    processorInfos = new List<object>();
                }

                _currentAgentDetail.SystemInformation.Add("CPU", processorInfos);
            }
            catch (Exception ex)
            {
                _logger.LogWarning("Error retrieving CPU info: {ErrorMessage}", ex.Message);
            }
            
            try
            {
                // Besides returning the interface list, GetNetworkInfo sets HostIP on the detail.
                var networkInterfaces = GetNetworkInfo(_currentAgentDetail);
                _currentAgentDetail.SystemInformation.Add("Network", networkInterfaces);
            }
            catch (Exception ex)
            {
                // TryAdd keeps any Network entry already present and otherwise stores an empty
                // array, so the key exists even after a failure.
                _currentAgentDetail.SystemInformation.TryAdd("Network", Array.Empty<string>());
                _logger.LogWarning("Error retrieving Network info: {ErrorMessage}", ex.Message);
            }
         
            _currentAgentDetail.RegistrationHash = "UNUSED";

            return _currentAgentDetail;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("Windows")]
        private List<object> GetProcessorInfoWindows()
        {
            var processorInfo = new List<object>();
            var query = new System.Management.ManagementObjectSearcher("SELECT Manufacturer, Name, NumberOfCores, NumberOfLogicalProcessors, MaxClockSpeed, Description, ProcessorId FROM Win32_Processor");
            
            var collection = query.Get();

            foreach (var cpu in collection)
            {
                var info = new
                {
                    Manufacturer = cpu["Manufacturer"].ToString(),
                    Cores = cpu["NumberOfCores"].ToString(),
                    LogicalProcessors = cpu["NumberOfLogicalProcessors"].ToString(),
                    Name = cpu["Name"].ToString(),
                    MaxClockSpeed = cpu["MaxClockSpeed"].ToString(),
                    Description = cpu["Description"].ToString(),
                    ProcessorId = cpu["ProcessorId"].ToString()
                };
                
                processorInfo.Add(info);
            }

            return processorInfo;
        }

        [System.Runtime.Versioning.SupportedOSPlatform("Linux")]
        [System.Runtime.Versioning.SupportedOSPlatform("OSX")]
        private List<object> GetProcessorInfoLinux()
        {
            // Filled from the output callback. A repeated label makes Add throw, which
            // CaptureProcessOutput logs, so the first value for each key is the one kept.
            Dictionary<string, string> cpuResults = new();
            CaptureProcessOutput("lscpu",
                null,
                (line) =>
                {
                    // Null marks the end of the output stream, and blank lines carry no fields.
                    if (String.IsNullOrEmpty(line))
                    {
                        return;
                    }
                    
                    /* Sample output from lscpu
                    Architecture: x86_64
                    CPU op-modes: 32-bit, 64-bit
                    Byte Order: Little Endian
                    Address sizes: 39 bits physical, 48 bits virtual
                    CPU(s): 4
                    On-line CPU(s) list: 0-3
                    Thread(s) per core: 1
                    Core(s) per socket: 4
                    Socket(s): 1
                    NUMA node(s): 1
                    Vendor ID: GenuineIntel
                    CPU family: 6
                    Model: 85
                    Model name: Intel(R) Xeon(R) Platinum 8171M CPU @ 2.60GHz
                    Stepping: 4
                    CPU MHz: 2593.970
                    BogoMIPS: 5187.94
                    Hypervisor vendor: KVM
                    Virtualization type: full
                    L1d cache: 128 KiB
                    L1i cache: 128 KiB
                    L2 cache: 4 MiB
                    L3 cache: 35.8 MiB
                    NUMA node0 CPU(s): 0-3 
                    */

                    if (line.StartsWith("Vendor ID:"))
                    {
                        // Replace removes the label and Trim removes the padding, so 'Vendor ID:
                        // GenuineIntel' gives 'GenuineIntel'.
                        cpuResults.Add("Manufacturer", line.Replace("Vendor ID:", "").Trim());
                    }
                    else if (line.StartsWith("Core(s) per socket:"))
                    {
                        cpuResults.Add("Cores", line.Replace("Core(s) per socket:", "").Trim());
                    }
                    else if (line.StartsWith("CPU(s):"))
                    {
                        // StartsWith only matches lines that begin with 'CPU(s):', so 'On-line
                        // CPU(s) list:' and 'NUMA node0 CPU(s):' are skipped; the sample yields
                        // '4'.
                        cpuResults.Add("LogicalProcessors", line.Replace("CPU(s):", "").Trim());
                    }
                    else if (line.StartsWith("Model name:"))
                    {
                        cpuResults.Add("Name", line.Replace("Model name:", "").Trim());
                    }
                    else if (line.StartsWith("CPU MHz:"))
                    {
                        // The 'CPU MHz' value, e.g. '2593.970' in the sample, is stored under
                        // MaxClockSpeed.
                        cpuResults.Add("MaxClockSpeed", line.Replace("CPU MHz:", "").Trim());
                    }
                },
                (error) =>     
                {
                    _logger.LogWarning("Error retrieving environment info, unable to execute 'lscpu': {Error}", error);
                });

            // Exactly one entry is produced whatever the socket count. Fields that lscpu did not
            // print, or that were not read before the one-second limit, become empty strings.
            var info = new object[]
            {
                new
                {
                    Manufacturer = ValueOrEmpty(cpuResults, "Manufacturer"),
                    Cores = ValueOrEmpty(cpuResults, "Cores"),
                    LogicalProcessors = ValueOrEmpty(cpuResults, "LogicalProcessors"),
                    Name = ValueOrEmpty(cpuResults, "Name"),
                    MaxClockSpeed = ValueOrEmpty(cpuResults, "MaxClockSpeed"),
                    Description = "",
                    ProcessorId = ""
                }
            };
            
            return new List<object>(info);
        }

        /// <summary>
        /// Looks up the key and returns an empty string when it is absent.
        /// </summary>
        private string ValueOrEmpty(Dictionary<string, string> data, string key)
        {
            if (data.TryGetValue(key, out string value))
            {
                return value;
            }

            return string.Empty;
        }

        /// <summary>
        /// Lists Ethernet and Wi-Fi interfaces only. Interfaces that are not up are still listed,
        /// with null IPv4 and IPv6. When an interface has several addresses of one family, the last
        /// one enumerated wins.
        /// </summary>
        private List<object> GetNetworkInfo(AgentDetail _currentAgentDetail)
        {
            var networkInfo = new List<object>();
                foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
                {
                    if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Ethernet ||
                        nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Wireless80211)
                    {
                        string? IPv4 = null;
                        string? IPv6 = null;
                        if (nic.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up)
                        {
                            foreach (var address in nic.GetIPProperties().UnicastAddresses)
                            {
                                if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetworkV6)
                                    IPv6 = address.Address.ToString();
                                if (address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                                    IPv4 = address.Address.ToString();
                            }
                        }

                        var nicInfo = new
                        {
                            Name = nic.Name,
                            Type = nic.NetworkInterfaceType.ToString(),
                            MAC = nic.GetPhysicalAddress().ToString(),
                            IPv4 = IPv4,
                            IPv6 = IPv6,
                        };

                        // HostIP takes the first IPv4 found in interface order, and neither later
                        // interfaces nor this loop overwrite a value that is already set.
                        if (IPv4 != null && _currentAgentDetail.HostIP == null)
                        {
                            _currentAgentDetail.HostIP = IPv4;
                        }

                        networkInfo.Add(nicInfo);
                    }
                }

            return networkInfo;
        }

        /// <summary>
        /// Lists drives that are ready, are not RAM disks and report a non-zero size. A drive whose
        /// properties throw is logged and skipped without stopping the loop.
        /// </summary>
        private List<object> GetDriveInfo()
        {
            var driveInfo = new List<object>();

            foreach (var drive in System.IO.DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.IsReady && drive.DriveType != System.IO.DriveType.Ram && drive.TotalSize > 0)
                    {
                        driveInfo.Add(new
                        {
                            Name = drive.Name?.TrimEnd('\\'),
                            Label = drive.VolumeLabel,
                            DriveType = drive.DriveType.ToString(),
                            TotalSizeInMB = drive.TotalSize / (1024 * 1024)
                        });
                    }
                }
                catch (Exception ex)
                {
                    _logger.LogWarning("Error retrieving drive info for {DriveName}: {ErrorMessage}", drive.Name, ex.Message);
                }
            }

            return driveInfo;
        }

        /// <summary>
        /// Starts the process, passes each stdout line to processLine from the output event, and
        /// waits up to one second for the process to exit.
        /// </summary>
        private void CaptureProcessOutput(string processToRun, string? arguments, Action<string> processLine, Action<string> processError)
        {
            using (var process = new System.Diagnostics.Process())
            {
                // Shell execution has to be off for standard output to be redirected.
                process.StartInfo.UseShellExecute = false;
                process.StartInfo.RedirectStandardOutput = true;
                process.StartInfo.FileName = processToRun;
                if (arguments != null)
                {
                    process.StartInfo.Arguments = arguments;
                }

                process.OutputDataReceived += (sender, args) =>
                {
                    try
                    {
                        // Exceptions from the line callback are caught and logged here, so they do
                        // not escape the output event handler.
                        processLine(args?.Data);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning("Error processing network information {NetworkData}: {ErrorMessage}", args?.Data, ex.Message); 
                    }
                };
                
                process.ErrorDataReceived += (sender, args) =>
                {
                    processError(args?.Data);
                };
                    
                process.Start();
                // Asynchronous reading can only begin after Start. From then on, lines arrive
                // through OutputDataReceived.
                process.BeginOutputReadLine();
                // If the process has exited, the output is drained before returning; if it is
                // still running, output reading is stopped and the method disposes the handle.
                if (process.WaitForExit(1000))
                {
                    process.WaitForExit();
                }
                else
                {
                    process.CancelOutputRead();
                }
            }
        }
    }
}
