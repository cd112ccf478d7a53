/*
 * Forwards value reads, writes and deletes to a RegistryKey so that callers can work through
 * IRegistryKeyWrapper.
 */
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public class RegistryKeyWrapper : IRegistryKeyWrapper
    {
        private readonly RegistryKey _registryKey;
        public RegistryKeyWrapper(RegistryKey registryKey)
        {
            _registryKey = registryKey;
        }

        public object GetValue(string name, object defaultValue)
        {
            return _registryKey.GetValue(name, defaultValue);
        }

        public void SetValue(string name, object value)
        {
            _registryKey.SetValue(name, value);
        }

        public void DeleteValue(string name)
        {
            // Passing false means deleting an absent value does not throw.
            _registryKey.DeleteValue(name, false);
        }
    }
}
