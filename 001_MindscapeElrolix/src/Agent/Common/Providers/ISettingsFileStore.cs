namespace Mindscape.Elrolix.Agent.Common.Providers
{
    /// <summary>
    /// Loads and saves settings files by name.
    /// </summary>
    public interface ISettingsFileStore
    {
        string LoadFile(string fileName);

        void SaveFile(string fileName, string fileContent);
    }
}
