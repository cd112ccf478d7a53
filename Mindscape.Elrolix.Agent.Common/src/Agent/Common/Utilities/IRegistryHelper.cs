/*
 * Windows registry access: opens a key by path and reads or updates environment variables stored
 * under a wrapped key.
 */
using System.Collections.Generic;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public interface IRegistryHelper
    {
        RegistryKey GetRegistryKey(string keyPath);
        Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key);
        void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables);
    }
}
