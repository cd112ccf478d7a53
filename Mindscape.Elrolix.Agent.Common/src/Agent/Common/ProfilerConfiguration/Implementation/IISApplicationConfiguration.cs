/*
 * Reads one IIS application pool into a profiler configuration: its name, runtime version, start
 * settings, live state, worker process ids, and the account the pool runs under with that
 * account's SID. A pool read from a specified applicationHost.config, rather than the live server,
 * gets Unknown state and no worker ids. Profiling starts disabled with a startup period of 60, and
 * only pools on the v2.0 or v4.0 runtime count as modifiable.
 */
using System;
using System.Linq;
using System.Security.Principal;
using Mindscape.Elrolix.Agent.Common.Model;
using Mindscape.Elrolix.APM.Messages.Binary;
using Microsoft.Web.Administration;

namespace Mindscape.Elrolix.Agent.Common.ProfilerConfiguration.Implementation;

public class IISApplicationConfiguration : IProfilerConfiguration
{
    public IISApplicationConfiguration(ApplicationPool applicationPool, bool fromSpecifiedApplicationHostConfig = false)
    {
        Name = applicationPool.Name;
        LoadUserProfile = applicationPool.ProcessModel.LoadUserProfile;
        AutoStart = applicationPool.AutoStart;
        ManagedRuntimeVersion = applicationPool.ManagedRuntimeVersion;

        if (fromSpecifiedApplicationHostConfig)
        {
            // Nothing live is queried for such a pool, so WorkerProcessId stays 0 and
            // WorkerProcessIds stays empty.
            State = ObjectState.Unknown;
            WorkerProcessId = 0;
        }
        else
        {
            State = applicationPool.State;
            try
            {
                // A Running worker is preferred over a Starting one; with neither, the id stays 0.
                // If listing workers is denied, the catch leaves the id and the list as they were
                // when the error occurred.
                var workerProcess = applicationPool.WorkerProcesses.Where(wp => wp.State == WorkerProcessState.Running).FirstOrDefault() ?? applicationPool.WorkerProcesses.Where(wp => wp.State == WorkerProcessState.Starting).FirstOrDefault();
                if (workerProcess != null)
                {
                    WorkerProcessId = workerProcess.ProcessId;
                }
                // Every running or starting worker, as a pool may run several (web garden).
                WorkerProcessIds.AddRange(applicationPool.WorkerProcesses.Where(wp => wp.State == WorkerProcessState.Running || wp.State == WorkerProcessState.Starting).Select(wp => wp.ProcessId));
            }
            catch (UnauthorizedAccessException)
            {
                //ignore
            }
        }

        try
        {
            SecurityIdentifier sid;
            // Each branch sets the user name before resolving the SID, so a failed lookup still
            // leaves IdentityUsername set and IdentitySid null.
            switch (applicationPool.ProcessModel.IdentityType)
            {
                case ProcessModelIdentityType.SpecificUser:
                    IdentityUsername = applicationPool.ProcessModel.UserName;
                    sid = new NTAccount(IdentityUsername).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    break;

                case ProcessModelIdentityType.ApplicationPoolIdentity:
                    // The pool identity is the virtual account IIS AppPool\ followed by the pool
                    // name. Translating it throws IdentityNotMappedException when no such account
                    // exists on this machine.
                    IdentityUsername = "IIS AppPool\\" + applicationPool.Name;
                    sid = new NTAccount(IdentityUsername).Translate(typeof(SecurityIdentifier)) as SecurityIdentifier;
                    break;

                case ProcessModelIdentityType.LocalService:
                    IdentityUsername = "LocalService";
                    // Built-in accounts come from well-known SID types, so no name lookup is
                    // needed.
                    sid = new SecurityIdentifier(WellKnownSidType.LocalServiceSid, null);
                    break;

                case ProcessModelIdentityType.LocalSystem:
                    IdentityUsername = "LocalSystem";
                    sid = new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null);
                    break;

                case ProcessModelIdentityType.NetworkService:
                    IdentityUsername = "NetworkService";
                    sid = new SecurityIdentifier(WellKnownSidType.NetworkServiceSid, null);
                    break;

                default:
                    // This exception is not one of the caught types, so an unrecognised identity
                    // type escapes the constructor.
                    throw new Exception("Unknown IdentityType for application pool identity.");
            }
            IdentitySid = sid.ToString();
        }
        catch (IdentityNotMappedException)
        {
            //we don't care if the identity isn't mapped because we only use it to check config file permissions.
            //We still want to know who is running the process, though!
        }
        catch (PlatformNotSupportedException)
        {
            // Windows accounts have no SID off Windows (the IIS stand-in's applicationHost.config);
            // the identity's name is still recorded.
        }

        IsEnabled = false;
        IsSuspended = false;
        StartupPeriod = 60;
    }

    public ProcessType ProcessType { get; set; }

    public string Name { get; set; }

    public bool IsEnabled { get; set; }

    public bool IsSuspended { get; set; }

    public bool LoadUserProfile { get; set; }

    public bool AutoStart { get; set; }

    public ObjectState State { get; set; }

    public string ManagedRuntimeVersion { get; set; }

    public string IdentityUsername { get; set; }

    public string IdentitySid { get; set; }

    public int WorkerProcessId { get; set; }

    /// <summary>
    /// Filled only for a live pool; WorkerProcessId holds just one of these ids.
    /// </summary>
    public List<int> WorkerProcessIds { get; } = new List<int>();

    /// <summary>
    /// Set by whoever inspects the worker process; Unknown until then.
    /// </summary>
    public IISProfilerRuntimeFamily RuntimeFamily { get; set; }

    /// <summary>
    /// Applications across all sites that run in this pool, set by the provider that loads it.
    /// </summary>
    public int ApplicationCount { get; set; }

    /// <summary>
    /// Exact string match, so an empty runtime version (a pool with no managed code) or any other
    /// value gives false.
    /// </summary>
    public bool CanModify => ManagedRuntimeVersion == "v4.0"
                             || ManagedRuntimeVersion == "v2.0";
    
    /// <summary>
    /// Identifier follows Name, including any later change made through its setter.
    /// </summary>
    public string Identifier => Name;
    public string ApiKey { get; set; }
    public int StartupPeriod { get; set; }

    public bool DebugMode { get; set; }

    public bool LowOverheadMode { get; set; }

    public ISamplingSettings SamplingSettings { get; set; }
}
