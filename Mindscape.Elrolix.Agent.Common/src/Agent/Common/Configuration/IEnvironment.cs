/*
 * Abstraction over reading environment variables, so the configuration builder can be given a
 * substitute source.
 */
using System.Collections;

namespace Mindscape.Elrolix.Agent.Common.Configuration
{
    public interface IEnvironment
    {
        IDictionary GetEnvironmentVariables();
    }
}
