/*
 * Supplies a tagger that does nothing and a tag source that builds a new dictionary of per-process
 * tags on each call. Each call adds the machine name and process type, and adds
 * ApplicationPoolName only for ASP.NET processes that have a configuration.
 */
using Mindscape.Elrolix.Agent.Services;
using System;
using System.Collections.Generic;

namespace Mindscape.Elrolix.Agent.Trace;

internal class NullTraceTagger : ITraceTagger
{
    public void TagTrace(Mindscape.Elrolix.APM.Messages.Binary.ITraceDetails trace)
    {
    }
}

public class SystemTagPairSource : ITagPairSource
{
    private IProcessConfigurationProvider _processConfigProvider;

    public SystemTagPairSource(IProcessConfigurationProvider processConfigurationProvider) 
    {
        _processConfigProvider = processConfigurationProvider;
    }

    public IDictionary<string, string> GetTagPairs(int processId)
    {
        var tags = new Dictionary<string, string>();

        var configuration = _processConfigProvider.GetConfigurationForProcess(processId);

        tags["MachineName"] = Environment.MachineName;
        // The process type comes from the provider's id lookup rather than from the configuration,
        // so this tag is set even when the configuration is null.
        tags["ProcessType"] = _processConfigProvider.GetProcessTypeById(processId).ToString();
        if (configuration != null && configuration.ProcessType == APM.Messages.Binary.ProcessType.AspNet)
            tags["ApplicationPoolName"] = configuration.Identifier;

        return tags;
    }
}
