/*
 * Three extension methods test a module file name against fixed patterns, and each one returns
 * false for null.
 */
using System.Text.RegularExpressions;

namespace Elrolix.Agent.Common.Utilities
{
    /// <summary>
    /// Classifies loaded module file names to tell which runtime a process hosts and whether the
    /// Elrolix profiler is loaded in it.
    /// </summary>
    public static class ProcessHelpers
    {
        private static readonly Regex CoreClrRegex = new Regex(@"coreclr\.[dll|so|dylib]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        private static readonly Regex ElrolixProfilerRegex = new Regex(@"ElrolixProfiler\.[dll|so|dylib]", RegexOptions.IgnoreCase | RegexOptions.Compiled);
        public static bool IsDotNetCoreModule(this string moduleFilename)
        {
            if (moduleFilename is null)
                return false;
            // Matching ignores case and can hit anywhere in the string, including inside a full
            // path.
            return CoreClrRegex.IsMatch(moduleFilename);
        }

        public static bool IsDotNetFrameworkModule(this string moduleFilename)
        {
            if (moduleFilename is null)
                return false;
            // The name must end in clr.dll (a case-sensitive check) and must not match the CoreCLR
            // pattern. So a path ending in \clr.dll qualifies, but coreclr.dll is rejected by the
            // second test.
            return moduleFilename.EndsWith("clr.dll") && !IsDotNetCoreModule(moduleFilename);
        }

        public static bool IsBeingProfiled(this string moduleFilename)
        {
            if (moduleFilename is null)
                return false;
            // Like the CoreCLR check, this ignores case and matches anywhere in the name.
            return ElrolixProfilerRegex.IsMatch(moduleFilename);
        }
    }
}
