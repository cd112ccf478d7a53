/*
 * File access by name for loading and saving settings text.
 */
namespace Mindscape.Elrolix.Agent.Common.Providers;

public interface ISettingsFileStore
{
    bool FileExists(string fileName);

    string LoadFile(string fileName);

    void SaveFile(string fileName, string fileContent);
}
