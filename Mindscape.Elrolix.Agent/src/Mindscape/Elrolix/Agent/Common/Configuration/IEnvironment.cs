/*
 * Supplies environment variables to the configuration builder as a replaceable dependency.
 */
using System.Collections;

namespace Mindscape.Elrolix.Agent.Common.Configuration;

public interface IEnvironment
{
    IDictionary GetEnvironmentVariables();
}
