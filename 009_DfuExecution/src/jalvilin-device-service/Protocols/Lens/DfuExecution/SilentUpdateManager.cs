/*
 * Keeps silent-update policies per device and schedules firmware updates for them. Each policy is
 * stored under the device ID and, when there is one, under the Lens device ID, both pointing to
 * one object, so either ID finds it. CheckForPendingUpdatesAsync, serialized by a semaphore, runs
 * after a startup delay, after each policy update, and when called from outside. It schedules an
 * update for each pending policy whose device is attached, has enough battery and is not already
 * on the target. MarkPolicyAsBlocked and HandleDfuCompletion set the pending flag again for a
 * retry, and each change to the policy set publishes whether any policy forbids postponing.
 */
using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.Utilities;
using LensControlService.Utilities.ConfigurationOptions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace LensControlService.DfuExecution;

/// <summary>
/// Runs the firmware updates that policies ask for without postponing (AllowUpdatePostponeTimes 0): it keeps a
/// <see cref="SilentUpdatePolicyInfo"/> per device and schedules the update when the device is attached, its battery
/// suffices and nothing blocks it, at most <see cref="SilentUpdatePolicyInfo.MaxAttempts"/> times.
/// </summary>
public sealed class SilentUpdateManager(
    ILogger<SilentUpdateManager> logger,
    IOptions<DfuOptions> dfuOptions,
    IFirmwareVersionGetter firmwareVersionGetter,
    IDfuDeviceProvider deviceProvider,
    ISubscription subscription,
    IDeviceBlockingState blockingState) : ISilentUpdateManager
{
    /// <summary>
    /// Keys ignore case; one policy object may sit under two keys.
    /// </summary>
    private readonly ConcurrentDictionary<string, SilentUpdatePolicyInfo> policies = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Without this, two overlapping checks could both see a policy still pending and schedule it
    /// twice.
    /// </summary>
    private readonly SemaphoreSlim checking = new(1, 1);

    /// <summary>
    /// Filled by UpdateBatterySufficiency; a device with no entry counts as having enough battery.
    /// </summary>
    public ConcurrentDictionary<string, bool> DeviceIdDfuBatterySufficiencyPairs { get; } = new();

    public IReadOnlyDictionary<string, SilentUpdatePolicyInfo> GetPolicies() => policies;

    public async Task PerformInitialCheckAsync(CancellationToken cancellationToken)
    {
        // Published before the delay so that the mode is known as soon as the service starts.
        PublishSilentDfuMode();
        await Task.Delay(TimeSpan.FromSeconds(dfuOptions.Value.SilentUpdateInitialDelayInSeconds), cancellationToken);
        await CheckForPendingUpdatesAsync();
    }

    public async Task CheckForPendingUpdatesAsync()
    {
        await checking.WaitAsync();
        try
        {
            // Any blocking reason, including a connected call, skips the whole round; the pending
            // flags stay as they are for a later check.
            if (await blockingState.GetBlockingReasonAsync(includeCallConnectedState: true) is { } reason)
            {
                logger.LogDebug("Silent updates wait: {BlockingReason}", reason);
                return;
            }

            // Distinct drops the second sighting of a policy stored under both IDs, and policies
            // that have used up MaxAttempts are skipped.
            foreach (var policy in policies.Values.Where(p => p.SilentUpdatePending && p.AttemptCount < SilentUpdatePolicyInfo.MaxAttempts).Distinct())
            {
                // Falls back to matching the Lens device ID when no device is attached under the
                // device ID.
                var device = deviceProvider.GetDevice(policy.DeviceId)
                    ?? deviceProvider.GetAllDevices().FirstOrDefault(d => string.Equals(d.LensDeviceId, policy.LensDeviceId, StringComparison.OrdinalIgnoreCase));
                // An unattached device or low battery leaves the policy pending for the next check
                // without using an attempt.
                if (device is null || !await HasEnoughBatteryAsync(device.DeviceId))
                {
                    continue;
                }

                // Already on the target version, so the policy is cleared without an attempt.
                if (IsTargetVersionAlreadyInstalled(device.FirmwareVersion, policy.TargetVersion))
                {
                    policy.SilentUpdatePending = false;
                    continue;
                }

                // Counted and cleared before scheduling; within this class, only
                // MarkPolicyAsBlocked and a failed completion set the flag to pending again.
                policy.AttemptCount++;
                policy.LastAttempt = DateTime.UtcNow;
                policy.SilentUpdatePending = false;
                logger.LogInformation("[{DeviceId}] Silent update to {TargetVersion}, attempt {AttemptCount}", device.DeviceId, policy.TargetVersion, policy.AttemptCount);
                deviceProvider.ScheduleDfu(new ScheduleDfuRequested
                {
                    Id = Guid.NewGuid(),
                    DeviceId = device.DeviceId,
                    DfuType = DfuExecutionType.Automatic,
                    FirmwareVersion = policy.TargetVersion,
                    IsTimeToExecuteDfu = true,
                    PolicyRequested = true,
                    SilentUpdate = true,
                });
            }
        }
        finally
        {
            checking.Release();
        }
    }

    public async Task HandlePolicyUpdateAsync(PoliciesUpdatePostponeChanged policyUpdate)
    {
        string targetVersion = policyUpdate.Version.TrimPrecedingLetterVFromVersionString();
        // With UseLatest and an attached device, the target becomes the newer stepped version for
        // the device's product and firmware; if the device is unknown, the policy's own version
        // stays.
        if (policyUpdate.UseLatest is true && deviceProvider.GetDevice(policyUpdate.DeviceId) is { } device)
        {
            targetVersion = (await firmwareVersionGetter.TryGetNewerSteppedFirmwareVersion(device.LensProductId, device.FirmwareVersion)).Version;
        }

        // A new object replaces any earlier policy for the device, so attempt count and pending
        // state start over.
        var policy = new SilentUpdatePolicyInfo
        {
            TargetVersion = targetVersion,
            DeviceId = policyUpdate.DeviceId,
            LensDeviceId = policyUpdate.LensDeviceId,
            AllowUpdatePostponeTimes = policyUpdate.AllowUpdatePostponeTimes,
        };
        policies[policyUpdate.DeviceId] = policy;
        if (!string.IsNullOrEmpty(policyUpdate.LensDeviceId))
        {
            // The same object goes under the Lens device ID, so an update through either key is
            // seen by both.
            policies[policyUpdate.LensDeviceId] = policy;
        }

        PublishSilentDfuMode();
        await CheckForPendingUpdatesAsync();
    }

    public void UpdateBatterySufficiency(string deviceId, bool hasSufficientBattery) => DeviceIdDfuBatterySufficiencyPairs[deviceId] = hasSufficientBattery;

    public void RemovePoliciesForDevice(string deviceId, string lensDeviceId)
    {
        // Non-short-circuit | so the second removal runs even when the first succeeds.
        bool removed = policies.TryRemove(deviceId, out _) | (!string.IsNullOrEmpty(lensDeviceId) && policies.TryRemove(lensDeviceId, out _));
        if (removed)
        {
            PublishSilentDfuMode();
        }
    }

    /// <summary>
    /// A device whose battery was never reported (a wired one) has enough.
    /// </summary>
    public Task<bool> HasEnoughBatteryAsync(string deviceId) => Task.FromResult(DeviceIdDfuBatterySufficiencyPairs.GetValueOrDefault(deviceId, true));

    /// <summary>
    /// Both versions must parse; if either does not, the result is not installed, so an update is
    /// still attempted.
    /// </summary>
    public bool IsTargetVersionAlreadyInstalled(string currentVersion, string targetVersion) =>
        VersionsHelper.IsValidVersionFormat(currentVersion.TrimPrecedingLetterVFromVersionString()) &&
        VersionsHelper.IsValidVersionFormat(targetVersion.TrimPrecedingLetterVFromVersionString()) &&
        VersionsHelper.Compare(currentVersion.TrimPrecedingLetterVFromVersionString(), targetVersion.TrimPrecedingLetterVFromVersionString()) == 0;

    public bool TryGetPolicy(string deviceId, out SilentUpdatePolicyInfo policyInfo) => policies.TryGetValue(deviceId, out policyInfo!);

    public void MarkPolicyAsBlocked(string deviceId, string reason)
    {
        if (policies.TryGetValue(deviceId, out var policy))
        {
            policy.SilentUpdatePending = true;
            logger.LogInformation("[{DeviceId}] Silent update waits: {BlockingReason}", deviceId, reason);
        }
    }

    public void HandleDfuCompletion(string deviceId, DfuStatus status, string firmwareVersion, DfuFailedToStartEvents? failedStatus)
    {
        if (!policies.TryGetValue(deviceId, out var policy))
        {
            return;
        }

        if (status is DfuStatus.Failed or DfuStatus.DfuFailed)
        {
            // Re-armed only while attempts remain; a failure after the last allowed attempt leaves
            // the policy off.
            policy.SilentUpdatePending = policy.AttemptCount < SilentUpdatePolicyInfo.MaxAttempts;
            logger.LogWarning("[{DeviceId}] Silent update failed ({FailedStatus}), attempt {AttemptCount}", deviceId, failedStatus, policy.AttemptCount);
        }
        else if (status is DfuStatus.Completed or DfuStatus.Finished or DfuStatus.DfuSuccessful or DfuStatus.Success)
        {
            // Statuses other than these, such as Cancelled, leave the pending flag as it was.
            policy.SilentUpdatePending = false;
        }
    }

    public void Dispose() => checking.Dispose();

    private void PublishSilentDfuMode() =>
        subscription.Publish(new SilentDfuModeChanged { SilentDevicesUpdate = policies.Values.Any(p => p.AllowUpdatePostponeTimes == 0) });
}
