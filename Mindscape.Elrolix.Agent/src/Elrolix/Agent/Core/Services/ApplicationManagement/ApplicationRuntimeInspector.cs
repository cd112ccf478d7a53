/*
 * Classifies the runtime of an IIS worker process from its reported .NET version text. The process
 * must be IIS and run in the expected application pool, compared case-insensitively, or the result
 * is Unknown. Text starting with ".NET Framework" is classic CLR only for major version 4, other
 * ".NET" text is CoreCLR for majors 1 to 10, and anything else is Unknown.
 */
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;
using Elrolix.Agent.Core.ProcessDetection;

namespace Elrolix.Agent.Core.Services.ApplicationManagement;

public sealed class ApplicationRuntimeInspector : IApplicationRuntimeInspector
{
    /// <summary>
    /// A higher major version, for example 11, is reported as UnsupportedRuntime.
    /// </summary>
    private const int MaximumCoreClrMajorVersion = 10;

    public IISProfilerRuntimeFamily Inspect(int processId, string expectedApplicationPool)
    {
        var detail = new ProcessDetails().GetProcessDetail(processId);
        if (detail is null ||
            !detail.IsIIS ||
            !string.Equals(detail.AppPoolName, expectedApplicationPool, StringComparison.OrdinalIgnoreCase))
        {
            return IISProfilerRuntimeFamily.Unknown;
        }

        // This check must come before the ".NET" one, since ".NET Framework 4.8" also starts with
        // ".NET" and would be judged against the CoreCLR range.
        if (detail.DotNetVersion.StartsWith(".NET Framework", StringComparison.OrdinalIgnoreCase))
        {
            return TryGetMajorVersion(detail.DotNetVersion, out var major) && major == 4
                ? IISProfilerRuntimeFamily.ClrV4Classic
                : IISProfilerRuntimeFamily.UnsupportedRuntime;
        }

        if (detail.DotNetVersion.StartsWith(".NET", StringComparison.OrdinalIgnoreCase))
        {
            return TryGetMajorVersion(detail.DotNetVersion, out var major) &&
                   major is >= 1 and <= MaximumCoreClrMajorVersion
                ? IISProfilerRuntimeFamily.CoreClr
                : IISProfilerRuntimeFamily.UnsupportedRuntime;
        }

        return IISProfilerRuntimeFamily.Unknown;
    }

    /// <summary>
    /// Takes the first run of digits as the major version: ".NET 8.0.1" gives 8, ".NET Framework
    /// 4.8" gives 4; text without a digit returns false.
    /// </summary>
    internal static bool TryGetMajorVersion(string description, out int major)
    {
        major = 0;
        var start = description.IndexOfAny("0123456789".ToCharArray());
        if (start < 0)
        {
            return false;
        }

        var end = start;
        while (end < description.Length && char.IsDigit(description[end]))
        {
            end++;
        }

        // A digit run too long for int makes TryParse fail, returning false with major set to 0.
        return int.TryParse(description[start..end], out major);
    }
}
