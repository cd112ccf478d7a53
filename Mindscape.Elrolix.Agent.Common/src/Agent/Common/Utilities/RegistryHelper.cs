/*
 * Reads and writes keys in one registry hive, chosen at construction with HKEY_LOCAL_MACHINE as
 * the default, and manages an "Environment" value stored as a string array of NAME=VALUE entries.
 * GetEnvironmentVariables parses that array into a dictionary. UpdateEnvironmentVariables merges
 * changes into the dictionary and writes it back.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public class RegistryHelper : IRegistryHelper
    {
        public static string EnvironmentRegistryKeyName = "Environment";

        private readonly RegistryHive _hive;

        public RegistryHelper(RegistryHive hive = RegistryHive.LocalMachine)
        {
            _hive = hive;
        }

        public RegistryKey GetRegistryKey(string keyPath)
        {
            // The view follows the operating system's bitness rather than the process's, so a
            // 32-bit process on 64-bit Windows still opens the 64-bit registry.
            var x64RegistryKey = RegistryKey.OpenBaseKey(_hive, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32);

            if (!string.IsNullOrEmpty(keyPath))
            {
                // Opened writable, and null when the subkey does not exist. A null or empty path
                // returns the hive root instead.
                return x64RegistryKey.OpenSubKey(keyPath, true);
            }

            return x64RegistryKey;
        }

        public object GetRegistryValue(string keyPath, string keyName)
        {
            // The key is disposed after the read, and a missing key gives null.
            using (var registryKey = GetRegistryKey(keyPath))
            {
                return registryKey?.GetValue(keyName);
            }
        }

        public Dictionary<string, string> GetEnvironmentVariables(IRegistryKeyWrapper key)
        {
            // The cast expects a multi-string value; when the value is absent, the default gives
            // an empty array.
            var keyValuePairs = (string[]) key.GetValue(EnvironmentRegistryKeyName, new string[0]);

            return ConvertKeyValuePairsToDictionary(keyValuePairs);
        }

        internal Dictionary<string, string> ConvertKeyValuePairsToDictionary(string[] keyValuePairs)
        {
            var dictionary = new Dictionary<string, string>();

            if (keyValuePairs == null || keyValuePairs.Length == 0)
            {
                return dictionary;
            }

            // Entries are split at the first '=', so "A=b=c" keeps "b=c" as its value; "A" is ignored.
            var localKeys =
                keyValuePairs.Select(s => s.Split(new[] {'='}, 2)).Where(s => s.Length == 2).ToList();

            // When a name appears more than once, the first entry wins.
            foreach (var localKey in localKeys)
            {
                if (!dictionary.ContainsKey(localKey[0]))
                {
                    dictionary.Add(localKey[0], localKey[1]);
                }
            }

            return dictionary;
        }

        /// <summary>
        /// A null or empty value removes its name. For example, current {A=1, B=2} updated with
        /// {A=null, C=3} writes B=2 and C=3.
        /// </summary>
        public void UpdateEnvironmentVariables(IRegistryKeyWrapper key, Dictionary<string, string> environmentVariables)
        {
            var currentDictionary = GetEnvironmentVariables(key);

            foreach (var kvp in environmentVariables)
            {
                if (currentDictionary.ContainsKey(kvp.Key))
                {
                    currentDictionary[kvp.Key] = kvp.Value;
                }
                else
                {
                    currentDictionary.Add(kvp.Key, kvp.Value);
                }
            }

            var newvalue =
                currentDictionary.Where(kvp => !string.IsNullOrEmpty(kvp.Value))
                    .Select(kvp => kvp.Key + "=" + kvp.Value)
                    .ToArray();
            // When no variables remain, the value is deleted rather than written as an empty
            // array.
            if (newvalue.Length == 0)
            {
                key.DeleteValue(EnvironmentRegistryKeyName);
            }
            else
            {
                key.SetValue(EnvironmentRegistryKeyName, newvalue);
            }
        }
    }
}
