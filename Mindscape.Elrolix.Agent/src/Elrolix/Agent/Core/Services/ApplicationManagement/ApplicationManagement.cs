/*
 * Carries out register, unregister, enable and disable requests for an application chosen by
 * process id, and returns an ApplicationManagementResult instead of throwing. Every operation
 * first resolves the target through the target resolver and then reads the settings store, which
 * holds the stored configuration with its API key. The configurator switches profiling on the live
 * runtime and recycles its pool. Register only stores the key, while enable and disable require
 * that stored key and copy it into the live configuration before calling the configurator. A
 * recycle runs only when requested and after a real state change, and a failed recycle is reported
 * as a partial failure with Changed set.
 */
using System.Security.Cryptography;
using System.Text;
using Mindscape.Elrolix.Agent.Common.Providers;
using Mindscape.Elrolix.Agent.Common.ProfilerConfiguration;
using Mindscape.Elrolix.Agent.Common.Utilities;

namespace Elrolix.Agent.Core.Services.ApplicationManagement;

/// <summary>
/// Outcome of one operation. Every failure built below carries a Failure other than None, and
/// Changed can still be true on failure when a recycle fails after the configuration was already
/// written.
/// </summary>
public sealed record ApplicationManagementResult(
    bool Success,
    bool Changed,
    string Operation,
    int ProcessId,
    string? Identifier,
    string Message,
    ApplicationManagementFailure Failure = ApplicationManagementFailure.None);

public sealed record ApplicationRegistrationRequest(string ApiKey, bool AllowSharedApplicationPool = false);

public sealed record ApplicationProfilingRequest(bool Recycle = true);

public sealed class ApplicationManagementService : IApplicationManagementService
{
    private readonly IServerConfigurator configurator;
    private readonly IAgentSettingsStore settingsStore;
    private readonly IApplicationManagementTargetResolver targetResolver;

    public ApplicationManagementService(IServerConfigurator configurator, IAgentSettingsStore settingsStore,
        IApplicationManagementTargetResolver targetResolver)
    {
        this.configurator = configurator;
        this.settingsStore = settingsStore;
        this.targetResolver = targetResolver;
    }

    public ApplicationManagementResult Register(int processId, string apiKey, bool allowSharedApplicationPool)
    {
        // A rejected key returns before any target lookup or store access. The normalized form
        // replaces the caller's value, so the comparison and the stored value use the same text.
        if (!ApiKeyValidation.TryNormalize(apiKey, out var normalizedApiKey))
        {
            return Failure("register", processId, ApplicationManagementFailure.InvalidInput,
                "The API key must be valid Base64 decoding to 16-64 bytes.");
        }
        apiKey = normalizedApiKey;

        try
        {
            var target = FindTarget(processId);
            if (target == null)
            {
                return TargetNotFound("register", processId);
            }
            if (!target.RuntimeSupported)
            {
                return Unsupported("register", processId, target.Identifier);
            }
            // A pool serving several applications is registered only with explicit consent,
            // because the key is stored under the pool identifier. For example, ApplicationCount 3
            // without consent gives a Conflict naming 3 applications.
            if (target.ApplicationCount > 1 && !allowSharedApplicationPool)
            {
                return Failure("register", processId, ApplicationManagementFailure.Conflict,
                    $"Application pool '{target.Identifier}' is shared by {target.ApplicationCount} applications; repeat with explicit " +
                    "shared-pool consent.", target.Identifier);
            }

            var existing = settingsStore.GetConfiguration(target.ProcessType, target.Identifier);
            // Changed is true when nothing is stored yet or the stored key differs. An identical
            // key leaves the store untouched and reports Changed false.
            var changed = existing == null || !SecretsEqual(existing.ApiKey, apiKey);
            if (changed)
            {
                // Register never calls the configurator, so the application keeps its current
                // profiling state. It only writes the key into the resolved configuration and
                // stores that.
                target.Configuration.ApiKey = apiKey;
                settingsStore.SetConfiguration(target.ProcessType, target.Configuration);
                settingsStore.SaveChanges();
            }
            return Success("register", processId, target.Identifier, changed,
                changed
                    ? "The application is registered and remains in its current profiling state."
                    : "The application is already registered with the supplied API key.");
        }
        catch (UnauthorizedAccessException)
        {
            // Access denial is reported with its own failure kind.
            return AccessDenied("register", processId);
        }
        catch
        {
            // Any other exception becomes a generic OperationFailed whose message carries no
            // exception detail, so the API key cannot reach the result.
            return OperationFailed("register", processId);
        }
    }

    public ApplicationManagementResult Unregister(int processId, bool recycle)
    {
        try
        {
            var target = FindTarget(processId);
            if (target == null)
            {
                return TargetNotFound("unregister", processId);
            }
            var existingConfiguration = settingsStore.GetConfiguration(target.ProcessType, target.Identifier);
            // With nothing stored and profiling off there is nothing to undo, so this succeeds
            // with Changed false and no recycle.
            if (existingConfiguration == null && !target.Configuration.IsEnabled)
            {
                return Success("unregister", processId, target.Identifier, false,
                    "The application is already unregistered.");
            }
            var changed = false;
            // The runtime is disabled only when profiling is currently on. An unsupported runtime
            // or a failed Disable returns before the stored configuration is removed, so the key
            // stays stored.
            if (target.Configuration.IsEnabled)
            {
                if (!target.RuntimeSupported)
                {
                    return Unsupported("unregister", processId, target.Identifier);
                }
                if (!configurator.Disable(target.ProcessType, target.Configuration))
                {
                    return OperationFailed("unregister", processId, target.Identifier);
                }
                changed = true;
            }

            // Removal also runs when profiling was already off, which clears a key still stored
            // for a disabled application.
            var removed = settingsStore.RemoveConfiguration(target.ProcessType, target.Identifier);

            // The recycle depends only on the runtime change. Removing just the stored entry
            // leaves changed false, so the pool is never restarted in that case.
            var recyclingFailure = RecycleIfRequested(target, recycle, changed);
            if (recyclingFailure != null)
            {
                // RecycleIfRequested labels its failure "profiling", so the operation name is
                // replaced with this call's own.
                return recyclingFailure with {Operation = "unregister"};
            }
            // Changed is true if the runtime was disabled, a stored entry was removed, or both.
            return Success("unregister", processId, target.Identifier, changed || removed,
                "The application is unregistered and profiling is disabled.");
        }
        catch (UnauthorizedAccessException)
        {
            return AccessDenied("unregister", processId);
        }
        catch
        {
            return OperationFailed("unregister", processId);
        }
    }

    public ApplicationManagementResult Enable(int processId, bool recycle)
    {
        return SetProfiling(processId, true, recycle);
    }

    public ApplicationManagementResult Disable(int processId, bool recycle)
    {
        return SetProfiling(processId, false, recycle);
    }

    private ApplicationManagementResult SetProfiling(int processId, bool enabled, bool recycle)
    {
        var operation = enabled ? "enable" : "disable";
        try
        {
            var target = FindTarget(processId);
            if (target == null)
            {
                return TargetNotFound(operation, processId);
            }
            if (!target.RuntimeSupported)
            {
                return Unsupported(operation, processId, target.Identifier);
            }
            var storedConfiguration = settingsStore.GetConfiguration(target.ProcessType, target.Identifier);
            // Enable and disable both need a stored, non-blank key from an earlier Register. The
            // runtime state alone is not enough.
            if (storedConfiguration == null || string.IsNullOrWhiteSpace(storedConfiguration.ApiKey))
            {
                return Failure(operation, processId, ApplicationManagementFailure.NotRegistered,
                    "Register the application before changing its profiling state.", target.Identifier);
            }
            // Asking for the current state succeeds with Changed false and never recycles. For
            // example, Enable on an already enabled target returns "Profiling is already enabled."
            if (target.Configuration.IsEnabled == enabled)
            {
                return Success(operation, processId, target.Identifier, false,
                    enabled ? "Profiling is already enabled." : "Profiling is already disabled.");
            }

            // The stored key is copied into the live configuration, so the configurator works with
            // the registered key.
            target.Configuration.ApiKey = storedConfiguration.ApiKey;
            var changed = enabled
                ? configurator.Enable(target.ProcessType, target.Configuration)
                : configurator.Disable(target.ProcessType, target.Configuration);
            // A false return from the configurator counts as failure, and nothing is recycled.
            if (!changed)
            {
                return OperationFailed(operation, processId, target.Identifier);
            }

            var recyclingFailure = RecycleIfRequested(target, recycle, true);
            if (recyclingFailure != null)
            {
                return recyclingFailure with {Operation = operation};
            }
            return Success(operation, processId, target.Identifier, true,
                enabled ? "Profiling is enabled." : "Profiling is disabled.");
        }
        catch (UnauthorizedAccessException)
        {
            return AccessDenied(operation, processId);
        }
        catch
        {
            return OperationFailed(operation, processId);
        }
    }

    /// <summary>
    /// Returns null when no running application matches the id, and each caller turns that into
    /// TargetNotFound.
    /// </summary>
    private ApplicationManagementTarget? FindTarget(int processId)
    {
        return targetResolver.Resolve(processId);
    }

    /// <summary>
    /// Returns null both when no recycle is due and when the restart succeeds, so a result means
    /// only a failed restart. A recycle is due only when it was requested, the configuration
    /// changed and the target is running. For example, recycle true on a stopped pool returns null
    /// without calling Restart.
    /// </summary>
    private ApplicationManagementResult? RecycleIfRequested(ApplicationManagementTarget target, bool recycle,
        bool changed)
    {
        if (!recycle || !changed || !target.IsRunning)
        {
            return null;
        }
        return configurator.Restart(target.ProcessType, target.Configuration)
            ? null
            : Failure("profiling", target.ProcessId, ApplicationManagementFailure.PartialFailure,
                "The configuration changed, but the application pool could not be recycled.",
                target.Identifier, true);
    }

    /// <summary>
    /// Both strings are hashed with SHA-256, so FixedTimeEquals always compares two 32-byte arrays
    /// and its time depends neither on key lengths nor on where the keys differ. A null stored key
    /// never equals the supplied one.
    /// </summary>
    private static bool SecretsEqual(string? left, string right)
    {
        if (left == null)
        {
            return false;
        }
        var leftHash = SHA256.HashData(Encoding.UTF8.GetBytes(left));
        var rightHash = SHA256.HashData(Encoding.UTF8.GetBytes(right));
        return CryptographicOperations.FixedTimeEquals(leftHash, rightHash);
    }

    private static ApplicationManagementResult Success(string operation, int processId, string? identifier, bool changed,
        string message)
    {
        return new ApplicationManagementResult(true, changed, operation, processId, identifier, message,
            ApplicationManagementFailure.None);
    }

    /// <summary>
    /// No identifier is attached because no target was resolved.
    /// </summary>
    private static ApplicationManagementResult TargetNotFound(string operation, int processId)
    {
        return Failure(operation, processId, ApplicationManagementFailure.TargetNotFound,
            "The selected running IIS application was not found.");
    }

    private static ApplicationManagementResult Unsupported(string operation, int processId, string? identifier)
    {
        return Failure(operation, processId, ApplicationManagementFailure.UnsupportedTarget,
            "The selected application runtime cannot be modified safely.", identifier);
    }

    private static ApplicationManagementResult AccessDenied(string operation, int processId)
    {
        return Failure(operation, processId, ApplicationManagementFailure.AccessDenied,
            "Access was denied while changing the application configuration.");
    }

    private static ApplicationManagementResult OperationFailed(string operation, int processId,
        string? identifier = null)
    {
        return Failure(operation, processId, ApplicationManagementFailure.OperationFailed,
            "The application configuration operation failed and exposed no secret details.", identifier);
    }

    /// <summary>
    /// Changed defaults to false, and only the recycle failure passes true.
    /// </summary>
    private static ApplicationManagementResult Failure(string operation, int processId,
        ApplicationManagementFailure failure, string message, string? identifier = null, bool changed = false)
    {
        return new ApplicationManagementResult(false, changed, operation, processId, identifier, message, failure);
    }
}
