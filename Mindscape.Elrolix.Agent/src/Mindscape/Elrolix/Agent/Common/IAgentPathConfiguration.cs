/*
 * Directory paths for agent logs, settings and blacklist files.
 */
namespace Mindscape.Elrolix.Agent.Common;

public interface IAgentPathConfiguration
{
    string LogDirectoryPath { get; }
    string SettingsDirectoryPath { get; }
    string BlacklistDirectoryPath { get; }
}
