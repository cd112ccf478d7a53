/*
 * Gathers host and agent descriptors once, when the class is first used, and exposes them as
 * read-only strings. Each lookup swallows its own failures, so reading these fields gives an empty
 * string or Unknown instead of throwing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace Elrolix.Agent.Core.Utils;

public static class MetadataHelper
{
    public static readonly string OSName = GetOSName();

    public static readonly string AgentVersion = GetAgentVersion();
        
    public static readonly string Architecture = GetArchitecture();

    [ExcludeFromCodeCoverage]
    private static string GetOSName()
    {
        var osName = string.Empty;
        try
        {
            var versionString = Environment.OSVersion.VersionString;
            string? productName = string.Empty;
            if (OperatingSystem.IsWindows())
            {
                try
                {
                    var key = Registry.LocalMachine.OpenSubKey(@"Software\Microsoft\Windows NT\CurrentVersion");
                    productName = key?.GetValue("productName") as string;
                }
                catch
                {
                    // ignored
                }
            }

            // On Windows a non-blank registry product name is prefixed, giving productName -
            // versionString; otherwise, or when the lookup fails, only
            // Environment.OSVersion.VersionString is used.
            osName = !string.IsNullOrWhiteSpace(productName) ? $"{productName} - {versionString}" : (versionString ?? "");
        }
        catch
        {
            // ignored
        }

        return osName;
    }

    [ExcludeFromCodeCoverage]
    private static string GetAgentVersion()
    {
        try
        {
            // Takes major.minor.build of the entry assembly; a null entry assembly, or a version
            // with fewer than three parts, throws and ends as Unknown.
            return Assembly.GetEntryAssembly().GetName().Version.ToString(3);
        }
        catch
        {
            // ignored
        }
        return "Unknown";
    }

    [ExcludeFromCodeCoverage]
    private static string GetArchitecture()
    {
        try
        {
            // Gives the enum name of the OS architecture, such as X64 or Arm64.
            return RuntimeInformation.OSArchitecture.ToString();
        }
        catch
        {
            // ignored
        }
        return "Unknown";
    }
}
