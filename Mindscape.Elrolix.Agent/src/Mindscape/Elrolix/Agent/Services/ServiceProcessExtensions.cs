using System;
using System.Management;

namespace Mindscape.Elrolix.Agent.Services;

public static class ServiceProcessExtensions
{
    /// <summary>
    /// The process id of the Windows service with this name, read from WMI Win32_Service; 0 when
    /// the service is not running, does not exist, or the host is not Windows.
    /// </summary>
    public static int GetProcessId(this string serviceName)
    {
        if (!OperatingSystem.IsWindows() || string.IsNullOrEmpty(serviceName))
        {
            return 0;
        }

        // The name goes into the object path as a quoted key value, so backslashes and quotes are
        // escaped.
        var keyValue = serviceName.Replace("\\", "\\\\").Replace("\"", "\\\"");
        try
        {
            using var service = new ManagementObject($"Win32_Service.Name=\"{keyValue}\"");
            return Convert.ToInt32(service["ProcessId"]);
        }
        catch (ManagementException)
        {
            return 0;
        }
    }
}
