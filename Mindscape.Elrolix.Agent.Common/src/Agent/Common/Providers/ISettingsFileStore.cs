/*
 * Settings file access: check, load and save files by name.
 */
namespace Mindscape.Elrolix.Agent.Common.Providers
{
    public interface ISettingsFileStore
    {
        bool FileExists(string fileName);

        string LoadFile(string fileName);

        void SaveFile(string fileName, string fileContent);
    }
}
