namespace Elrolix.Agent.Core.Installer
{
    /// <summary>
    /// Reads the summary of the latest installer outcome.
    /// </summary>
    public interface IInstallerOutcomeReader
    {
        InstallerOutcomeSummary ReadCurrent();
    }
}
