using System.Text.Json;
using Mindscape.Elrolix.Agent.Common;

namespace Elrolix.Agent.Core.Installer;

/// <summary>
/// Reads the installer's outcome summary, a JSON InstallerOutcomeSummary kept beside the agent's
/// settings (installer-outcome.json in SettingsDirectoryPath). The file is read on every call.
/// </summary>
public sealed class InstallerOutcomeReader(IAgentPathConfiguration configuration) : IInstallerOutcomeReader
{
    public const string OutcomeFileName = "installer-outcome.json";

    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

    /// <summary>
    /// A missing file (no installer ran, e.g. a run from source) gives null; a record that cannot
    /// be read as a summary throws InvalidDataException. The record's Authentication is not
    /// checked here, so what is read is reported as unverified.
    /// </summary>
    public InstallerOutcomeSummary? ReadCurrent()
    {
        var path = Path.Combine(configuration.SettingsDirectoryPath, OutcomeFileName);
        if (!File.Exists(path))
        {
            return null;
        }

        try
        {
            var summary = JsonSerializer.Deserialize<InstallerOutcomeSummary>(File.ReadAllText(path), JsonOptions)
                          ?? throw new InvalidDataException($"{path} holds no installer outcome.");
            return summary with { Authenticated = false };
        }
        catch (JsonException ex)
        {
            throw new InvalidDataException($"{path} is not a valid installer outcome.", ex);
        }
    }
}
