/*
 * Thin abstraction over getting, setting and deleting a registry key's values.
 */
namespace Mindscape.Elrolix.Agent.Common.Utilities
{
    public interface IRegistryKeyWrapper
    {
        object GetValue(string name, object defaultValue);

        void SetValue(string name, object value);

        void DeleteValue(string name);
    }
}
