/*
 * Passes straight through to Environment.GetEnvironmentVariables to read the real process
 * environment.
 */
using System;
using System.Collections;

namespace Mindscape.Elrolix.Agent.Common.Configuration.Impl;

public class EnvironmentWrapper : IEnvironment
{
    public IDictionary GetEnvironmentVariables()
    {
        return Environment.GetEnvironmentVariables();
    }
}
