/*
 * Contract for a disposable manager of silent updates. It holds per-device policies keyed by
 * string id and exposes battery sufficiency per device in a concurrent dictionary. It offers calls
 * for initial and pending checks, policy changes, blocking a policy and recording completion. Only
 * the initial check takes a cancellation token.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;

namespace LensControlService.DfuExecution;

public interface ISilentUpdateManager : IDisposable
{
    /// <summary>
    /// Expose battery-sufficiency tracking.
    /// </summary>
    ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; }

    IReadOnlyDictionary<string, SilentUpdatePolicyInfo> GetPolicies();
    Task PerformInitialCheckAsync(CancellationToken cancellationToken);
    Task CheckForPendingUpdatesAsync();
    Task HandlePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate);
    void UpdateBatterySufficiency(string deviceId, bool hasSufficientBattery);
    void RemovePoliciesForDevice(string deviceId, string lensDeviceId);
    Task<bool> HasEnoughBatteryAsync(string deviceId);
    bool IsTargetVersionAlreadyInstalled(string currentVersion, string targetVersion);
    bool TryGetPolicy(string deviceId, out SilentUpdatePolicyInfo policyInfo);
    void MarkPolicyAsBlocked(string deviceId, string reason);
    /// <summary>
    /// failedStatus is nullable, so completion can be reported without a failed-to-start event.
    /// </summary>
    void HandleDfuCompletion(string deviceId, DfuStatus status, string firmwareVersion, DfuFailedToStartEvents? failedStatus);
}
