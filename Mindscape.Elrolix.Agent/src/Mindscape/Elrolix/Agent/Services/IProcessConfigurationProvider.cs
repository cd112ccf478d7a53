/*
 * Lookups keyed by OS process id for the profiler-reported process type, language, runtime
 * details, API key and metadata. It also returns the configuration for a process or for an API
 * key. IsProfilerProcessInfoCurrent checks the same four values that SetProfilerProcessInfo
 * stores.
 */
using System.Collections.Generic;
using Mindscape.Elrolix.APM.Messages.Binary;
using Mindscape.Elrolix.Agent.Common.Providers;

namespace Mindscape.Elrolix.Agent.Services;

public interface IProcessConfigurationProvider
{
    IProcessConfiguration GetConfigurationForProcess(int processId);

    IProcessConfiguration GetConfigurationForApiKey(string apiKey);

    ProcessType GetProcessTypeById(int processId);

    LanguageType GetLanguageTypeById(int processId);

    string GetRuntimeDetailsById(int processId);

    void SetProfilerProcessInfo(int processId, ProcessType processType, string apiKey, string runtimeDetails);

    bool IsProfilerProcessInfoCurrent(int processId, ProcessType processType, string apiKey, string runtimeDetails);

    void SetMetadataToProcess(int processId, string key, string value);

    Dictionary<string, string> GetMetadataById(int processId);

    string GetApiKeyByProcessId(int processId);
}
