namespace Elrolix.Agent.Core.Installer
{
    /// <summary>
    /// Reads the summary of the latest installer outcome; null when no installer has recorded one.
    /// </summary>
    public interface IInstallerOutcomeReader
    {
        InstallerOutcomeSummary? ReadCurrent();
    }
}
