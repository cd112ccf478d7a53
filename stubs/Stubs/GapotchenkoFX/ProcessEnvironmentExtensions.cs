// Stand-in for Gapotchenko.FX.Diagnostics (not served on NuGet): Process.ReadEnvironmentVariables()
// reads another process's environment block from /proc/<pid>/environ (Linux). Reading it from the
// process environment block on Windows is not provided.
using System.Diagnostics;
using System.Text;

namespace Gapotchenko.FX.Diagnostics;

public static class ProcessEnvironmentExtensions
{
    /// <summary>
    /// The block is a run of NUL-terminated "NAME=value" entries; names are compared ordinally, as
    /// Linux keeps them, and a repeated name keeps its last value.
    /// </summary>
    public static IReadOnlyDictionary<string, string> ReadEnvironmentVariables(this Process process)
    {
        if (!OperatingSystem.IsLinux())
        {
            throw new PlatformNotSupportedException("Reading another process's environment is only provided on Linux.");
        }

        var block = File.ReadAllBytes($"/proc/{process.Id}/environ");
        var variables = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var entry in Encoding.UTF8.GetString(block).Split('\0', StringSplitOptions.RemoveEmptyEntries))
        {
            var separator = entry.IndexOf('=');
            if (separator > 0)
            {
                variables[entry[..separator]] = entry[(separator + 1)..];
            }
        }
        return variables;
    }
}
