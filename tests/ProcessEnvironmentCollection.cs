using Xunit;

namespace Elrolix.Tests;

/// <summary>
/// Tests that set process environment variables (the agent's Elrolix_ settings, APP_POOL_CONFIG)
/// or start child processes that inherit them run one at a time.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public class ProcessEnvironmentCollection
{
    public const string Name = "Process environment";
}
