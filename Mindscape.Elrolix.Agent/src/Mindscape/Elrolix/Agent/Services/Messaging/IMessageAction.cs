using System.Threading;
using System.Threading.Tasks;

namespace Mindscape.Elrolix.Agent.Services.Messaging;

/// <summary>
/// Call order is Prepare, then Execute, then Rollback only when Execute returns false.
/// </summary>
public interface IMessageAction
{
    /// <summary>
    /// Prepares the action for execution
    /// </summary>
    /// <returns>True if success, false if should abort</returns>
    bool Prepare();

    /// <summary>
    /// Executes the action
    /// </summary>
    /// <returns>True on success, false if errors occurred</returns>
    Task<bool> Execute(CancellationToken token);

    /// <summary>
    /// Rolls back the action due to Execute() returning false
    /// </summary>
    void Rollback();
}
