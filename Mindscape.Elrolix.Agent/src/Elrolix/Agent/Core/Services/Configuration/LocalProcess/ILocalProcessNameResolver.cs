namespace Elrolix.Agent.Core.Services.Configuration.LocalProcess
{
    /// <summary>
    /// Resolution works one process id at a time, returning the name for that single process.
    /// </summary>
    public interface ILocalProcessNameResolver
    {
        /// <summary>
        /// Resolves the local process name from the processes.
        /// </summary>
        /// <param name="processId">The process identifier.</param>
        /// <returns>The name of the local process for the associated monitored process ID.</returns>
        string ResolveLocalProcessName(int processId);
    }
}
