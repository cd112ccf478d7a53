/*
 * Holds a snapshot of one Windows service as a profiler target. The constructor takes the service
 * name as Identifier and Description, the display name as Name, and the current status. It also
 * marks the target modifiable and sets a startup period of 60. The provider fills in the remaining
 * settings later, and ProcessType is always ExternalHost.
 */
using System.ServiceProcess;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation
{
    public class WindowsServiceConfiguration : IProfilerConfiguration
    {
        public WindowsServiceConfiguration(ServiceController service)
        {
            Identifier = service.ServiceName;
            Name = service.DisplayName;
            CanModify = true;
            Description = service.ServiceName;
            // The status is copied once, so it does not follow later starts or stops.
            ServiceStatus = service.Status;
            StartupPeriod = 60;
        }

        public string Name { get; set; }

        public string Description { get; set; }

        public bool IsEnabled { get; set; }

        public bool IsSuspended { get; set; }

        public bool CanModify { get; set; }

        public string ApiKey { get; set; }

        public int StartupPeriod { get; set; }

        public bool DebugMode { get; set; }

        public bool LowOverheadMode { get; set; }

        public string Identifier { get; set; }

        public ProcessType ProcessType => ProcessType.ExternalHost;

        public ServiceControllerStatus ServiceStatus { get; set; }

        public ISamplingSettings SamplingSettings { get; set; }
    }
}
