/*
 * Writes blacklist files and reports the outcome as a bool.
 */
namespace Mindscape.Elrolix.Agent.Services.Blacklist;

public interface IBlacklistFileWriter
{
    bool WriteBlacklistFiles();
}
