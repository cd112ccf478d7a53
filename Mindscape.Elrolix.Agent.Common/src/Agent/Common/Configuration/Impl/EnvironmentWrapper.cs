/*
 * Implements IEnvironment by returning the real process environment variables via
 * Environment.GetEnvironmentVariables.
 */
using System;
using System.Collections;

namespace Mindscape.Elrolix.Agent.Common.Configuration.Impl
{
    public class EnvironmentWrapper : IEnvironment
    {
        public IDictionary GetEnvironmentVariables()
        {
            return Environment.GetEnvironmentVariables();
        }
    }
}
