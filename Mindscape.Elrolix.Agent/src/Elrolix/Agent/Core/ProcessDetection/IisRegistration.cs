/*
 * Provides static Register and Unregister entry points, each checking at run time whether the
 * process runs on Windows.
 */
using System.Runtime.InteropServices;

namespace Elrolix.Agent.Core.ProcessDetection
{
    public class IISRegistration
    {
        public static void Register()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
            }
        }

        public static void Unregister()
        {
            if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
            {
            }
        }
    }
}
