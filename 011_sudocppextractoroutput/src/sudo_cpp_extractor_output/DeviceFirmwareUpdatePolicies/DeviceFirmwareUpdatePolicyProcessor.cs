/*
 * Turns firmware-update policy JSON into events published on a shared subscription. A concurrent
 * map from lens device ids to device ids, filled through AddOrUpdateDevice, lets Process resolve
 * which local devices a policy targets. The application's own device id is read from the database
 * and the release channel from the channel provider, both once at construction. Process
 * deserializes the policy and picks the target ids. ProcessSoftwareUpdate then either clears
 * postpone settings, or disables updates, or applies an automatic update window, or publishes
 * postpone and firmware request changes for each resolved device.
 */
using System.Collections.Concurrent;
using System.Text.Json;

using Microsoft.Extensions.Logging;

using LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.Interfaces.Database;
using LensControlService.Utilities;

namespace LensControlService.DevicePolicies;

internal sealed class DeviceFirmwareUpdatePolicyProcessor
{
    private readonly ILogger<DeviceFirmwareUpdatePolicyProcessor> logger;
    private readonly ISubscription subscription;
    private readonly IKeyValueDatabase database;
    private readonly string releaseChannel;

    /// <summary>
    /// Keys are stored exactly as given. Lookups try only the all-lower and all-upper forms of an
    /// incoming id, so a stored "AbC" is not found for "abc": both "abc" and "ABC" miss.
    /// </summary>
    private readonly ConcurrentDictionary<string, string> lensDeviceIdToDeviceIdMapping = new();
    /// <summary>
    /// Overwritten in the constructor. Comparisons against policy ids use its lowercase form, while
    /// the published events carry it as read.
    /// </summary>
    private readonly string appDeviceId = "";

    public DeviceFirmwareUpdatePolicyProcessor(ILogger<DeviceFirmwareUpdatePolicyProcessor> logger, ISubscription subscription, IKeyValueDatabase database, IChannelProvider channelProvider)
    {
        this.logger = logger;
        this.subscription = subscription;
        this.database = database;

        appDeviceId = database.Read("DeviceId");
        releaseChannel = channelProvider.Channel;
    }

    /// <summary>
    /// A repeated lens id overwrites its earlier device id, so the last write wins.
    /// </summary>
    public void AddOrUpdateDevice(string lensDeviceId, string id)
    {
        lensDeviceIdToDeviceIdMapping[lensDeviceId] = id;
    }

    public void Process(string policyData)
    {
        // Deserialization sits outside the try below, so malformed JSON throws out of Process. A
        // null result means there is nothing to act on.
        var policy = JsonSerializer.Deserialize<C10Policy>(policyData, DefaultJsonOptions.DeserializeLensCloudStringKeyValuePairs);

        if (policy is null)
        {
            // Nothing to process, probably a policy for an unsupported feature
            return;
        }

        // Only the software update section is handled; a policy without it is ignored.
        if (policy.Input.Com.Valnenex.SoftwareUpdate is not null)
        {
            try
            {
                // Fallback order: ids from GetDeviceIds, then the top-level DeviceToUpdateId, then
                // Input.Com.DeviceToUpdateId. A fallback is used only when the earlier source
                // produced no ids.
                var deviceIds = policy.GetDeviceIds();
                if (deviceIds.Count == 0 && !string.IsNullOrEmpty(policy.DeviceToUpdateId))
                {
                    deviceIds = [policy.DeviceToUpdateId];
                    logger.LogDebug("Using deviceToUpdateId: {PolicyDevicetoupdateid}", policy.DeviceToUpdateId);
                }
                else if (deviceIds.Count == 0 && !string.IsNullOrEmpty(policy.Input.Com.DeviceToUpdateId))
                {
                    deviceIds = [policy.Input.Com.DeviceToUpdateId];
                    logger.LogDebug("Using Input.Com.DeviceToUpdateId: {PolicyInputComDevicetoupdateid}", policy.Input.Com.DeviceToUpdateId);
                }
                ProcessSoftwareUpdate(deviceIds, policy.Input.Com.Valnenex.SoftwareUpdate);
            }
            catch (Exception ex)
            {
                // Errors while processing are logged and not rethrown, so the event handler
                // returns normally.
                logger.LogError(ex, "Error while processing DFU policy");
            }
        }
    }

    private void ProcessSoftwareUpdate(List<string> lensDeviceIds, SoftwareUpdateSchema softwareUpdate)
    {
        // The early return for an empty list happens only when debug logging is on. With it off,
        // an empty list passes through loops that do nothing, so the outcome is the same.
        if (logger.IsEnabled(LogLevel.Debug))
        {
            if (lensDeviceIds.Any())
            {
                // Joins ids with ", ", e.g. ["a", "b"] gives "a, b". A blank first entry is
                // dropped rather than followed by a leading comma.
                var lensDeviceIdsString = lensDeviceIds.Aggregate((lensDeviceIdsString, lensDeviceId) =>
                    string.IsNullOrWhiteSpace(lensDeviceIdsString) ? lensDeviceId : lensDeviceIdsString + ", " + lensDeviceId);
                logger.LogDebug("Processing DFU policy for [{Lensdeviceidsstring}]", lensDeviceIdsString);
            }
            else
            {
                logger.LogDebug("Policies has no devices");
                return;
            }
        }

        // case for remove firmwarepolicy
        if (IsPolicyEmpty(softwareUpdate.Policy)
                && string.IsNullOrWhiteSpace(softwareUpdate.ArchiveUrl)
                && string.IsNullOrWhiteSpace(softwareUpdate.Policy.DisableSoftwareUpdate))
        {
            // Removal applies when UseLatest, Version, ArchiveUrl and DisableSoftwareUpdate are
            // all blank. Only mapped devices get a clear event; unmapped ids, including the
            // application's own id if it is unmapped, are skipped.
            foreach (var lensDeviceId in lensDeviceIds)
            {
                if (lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var id)
                    || lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out id))
                {
                    HandleClearPostponeDfuPolicy(id, lensDeviceId);
                }
            }
        }
        else
        {
            foreach (var lensDeviceId in lensDeviceIds)
            {
                // The application's own id is accepted even when it is not in the map. The match
                // uses the lowercase form of appDeviceId, so a policy id in any other case does
                // not match.
                if (lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToLower(), out var id) ||
                        lensDeviceIdToDeviceIdMapping.TryGetValue(lensDeviceId.ToUpper(), out id) || lensDeviceId == appDeviceId.ToLower())
                {
                    // When the policy id is the application's, id becomes appDeviceId, even if the
                    // map held another value for it.
                    if (lensDeviceId == appDeviceId.ToLower())
                    {
                        id = appDeviceId;
                    }

                    // The comparison is exact and case-sensitive, so "True" does not disable.
                    // Disabling applies only to the application device and replaces every other
                    // action for it.
                    if (softwareUpdate.Policy.DisableSoftwareUpdate == "true" && id == appDeviceId)
                    {
                        HandleDFUDisabledLensRoom(softwareUpdate.Policy);
                    }
                    else
                    {
                        // Automatic update windows likewise apply only to the application device.
                        if (softwareUpdate.Policy.SoftwareUpgradeAuto is not null && id == appDeviceId)
                        {
                            HandleAutomaticUpdateSettingsPolicy(softwareUpdate.Policy);
                        }

                        // UseLatest "false" with no Version removes all schedules for the device,
                        // and no postpone or firmware request is sent.
                        if (softwareUpdate.Policy.UseLatest == "false" && string.IsNullOrWhiteSpace(softwareUpdate.Policy.Version))
                        {
                            if (id is not null)
                            {
                                HandleDisableDfuPublishRequest(softwareUpdate, id);
                            }
                        }
                        else
                        {
                            if (id is not null)
                            {
                                HandlePostponeDfuPolicy(softwareUpdate, id, lensDeviceId);
                                HandlePublishFirmwareRequestChange(softwareUpdate, id);
                            }
                        }
                    }
                }
            }
        }
    }

    /// <summary>
    /// The callers here never pass useLatest, so it is published as null.
    /// </summary>
    private void HandleClearPostponeDfuPolicy(string deviceId, string lensDeviceId, bool? useLatest = null)
    {
        subscription.Publish(new PoliciesUpdatePostponeChanged()
        {
            DeviceId = deviceId ?? "",
            AllowUpdatePostponeTimes = -1,
            UseLatest = useLatest,
            LensDeviceId = lensDeviceId ?? "",
            ApplicationDeviceId = appDeviceId
        });
    }

    private void HandlePostponeDfuPolicy(SoftwareUpdateSchema softwareUpdate, string deviceId, string lensDeviceId)
    {
        string releaseNotesUrl = string.Empty;
        // The last stepped version is preferred as the target; e.g. ["1.0", "1.2"] gives "1.2".
        // Policy.Version is used only when that is blank.
        var version = softwareUpdate.Policy?.SteppedUpgrade?.SteppedVersionsList?.LastOrDefault();
        // True only when UseLatest is blank, IsExplicitTarget is exactly "false" and a channel
        // exists.
        var ignorePolicyAndUseReleaseChannel = string.IsNullOrWhiteSpace(softwareUpdate.Policy?.UseLatest) && softwareUpdate.Policy?.SteppedUpgrade?.IsExplicitTarget == "false" && releaseChannel is not null;

        if (string.IsNullOrWhiteSpace(version))
        {
            version = softwareUpdate.Policy?.Version;
        }

        if (!string.IsNullOrWhiteSpace(softwareUpdate.Rules))
        {
            // An error from parsing Rules propagates to Process's catch, and the event for this
            // device is not published.
            releaseNotesUrl = JsonSerializer.Deserialize<FirmwareComponentsVersions>(softwareUpdate.Rules, DefaultJsonOptions.Deserialize)?.ReleaseNotesUrl ?? "";
        }

        // AllowFirmwarePostponeTimes takes precedence over AllowUpdatePostponeTimes. If it is
        // present but not an integer, e.g. "abc", nothing is published, with no fallback to the
        // other field.
        if (!string.IsNullOrWhiteSpace(softwareUpdate.Policy?.AllowFirmwarePostponeTimes))
        {
            if (int.TryParse(softwareUpdate.Policy.AllowFirmwarePostponeTimes, out int allowFirmwarePostponeTimes))
            {
                subscription.Publish(new PoliciesUpdatePostponeChanged()
                {
                    DeviceId = deviceId ?? "",
                    AllowUpdatePostponeTimes = allowFirmwarePostponeTimes,
                    UseLatest = softwareUpdate.Policy.UseLatest == "true",
                    Version = version ?? "",
                    ArchiveUrl = softwareUpdate.ArchiveUrl ?? "",
                    LensDeviceId = lensDeviceId ?? "",
                    ApplicationDeviceId = appDeviceId,
                    ReleaseNotesUrl = releaseNotesUrl,
                    IgnorePolicyDfuAndUseReleaseChannel = ignorePolicyAndUseReleaseChannel
                });
            }
        }
        else if (!string.IsNullOrWhiteSpace(softwareUpdate.Policy?.AllowUpdatePostponeTimes))
        {
            if (int.TryParse(softwareUpdate.Policy.AllowUpdatePostponeTimes, out int allowUpdatePostponeTimes))
            {
                subscription.Publish(new PoliciesUpdatePostponeChanged()
                {
                    DeviceId = deviceId ?? "",
                    AllowUpdatePostponeTimes = allowUpdatePostponeTimes,
                    UseLatest = softwareUpdate.Policy.UseLatest == "true",
                    Version = version ?? "",
                    ArchiveUrl = softwareUpdate.ArchiveUrl ?? "",
                    LensDeviceId = lensDeviceId ?? "",
                    ApplicationDeviceId = appDeviceId,
                    ReleaseNotesUrl = releaseNotesUrl,
                    IgnorePolicyDfuAndUseReleaseChannel = ignorePolicyAndUseReleaseChannel
                });
            }
        }
        else
        {
            // When neither count is set, -1 is sent. UseLatest is true only for the exact string
            // "true".
            subscription.Publish(new PoliciesUpdatePostponeChanged
            {
                DeviceId = deviceId ?? "",
                AllowUpdatePostponeTimes = -1,
                UseLatest = !string.IsNullOrWhiteSpace(softwareUpdate.Policy?.UseLatest) && softwareUpdate.Policy?.UseLatest == "true",
                Version = version ?? "",
                ArchiveUrl = softwareUpdate.ArchiveUrl ?? "",
                LensDeviceId = lensDeviceId ?? "",
                ApplicationDeviceId = appDeviceId,
                ReleaseNotesUrl = releaseNotesUrl,
                IgnorePolicyDfuAndUseReleaseChannel = ignorePolicyAndUseReleaseChannel
            });
        }
    }

    private void HandlePublishFirmwareRequestChange(SoftwareUpdateSchema softwareUpdate, string deviceId)
    {
        // Unlike the postpone event, Version here is Policy.Version rather than the last stepped
        // version, and the whole stepped list is passed along.
        subscription.Publish(new FirmwareUpdateRequestChanged()
        {
            DeviceId = deviceId,
            ArchiveUrl = softwareUpdate?.ArchiveUrl ?? "",
            Version = softwareUpdate?.Policy?.Version ?? "",
            SteppedVersionsList = softwareUpdate?.Policy?.SteppedUpgrade?.SteppedVersionsList ?? [],
            IsExplicitTarget = softwareUpdate?.Policy?.SteppedUpgrade?.IsExplicitTarget ?? ""
        });
    }

    /// <summary>
    /// Only UseLatest and Version decide emptiness; the caller checks the other fields itself.
    /// </summary>
    private bool IsPolicyEmpty(SoftwareUpdateSchema.PolicySchema policy)
    {
        return string.IsNullOrWhiteSpace(policy.UseLatest) && string.IsNullOrWhiteSpace(policy.Version);
    }

    private void HandleDisableDfuPublishRequest(SoftwareUpdateSchema softwareUpdate, string deviceId)
    {
        subscription.Publish(new RemoveAllDfuScheduleRequested
        {
            DeviceId = deviceId,
            DfuDisabledForDevice = true
        });
    }

    private void HandleDFUDisabledLensRoom(SoftwareUpdateSchema.PolicySchema policy)
    {
        // A fixed window is sent: TimeSpan.ToString gives "01:00:00" to "03:00:00", with a check
        // every "00:05:00", plus the disable flag.
        TimeSpan startTime = new TimeSpan(1, 0, 0);
        TimeSpan endTime = new TimeSpan(3, 0, 0);
        TimeSpan interval = new TimeSpan(0, 5, 0);
        subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested()
        {
            StartTime = startTime.ToString(),
            EndTime = endTime.ToString(),
            CheckInterval = interval.ToString(),
            DisableMTRUpdate = true
        });
    }

    private void HandleAutomaticUpdateSettingsPolicy(SoftwareUpdateSchema.PolicySchema policy)
    {
        // Without a time frame nothing is published, and any earlier window stays as it was.
        if (policy.SoftwareUpgradeAuto?.TimeFrame is null)
        {
            return;
        }
        subscription.Publish(new DfuAutomaticUpdateSettingsChangeRequested()
        {
            StartTime = policy.SoftwareUpgradeAuto.TimeFrame.StartTime,
            EndTime = policy.SoftwareUpgradeAuto.TimeFrame.EndTime,
            CheckInterval = policy.SoftwareUpgradeAuto.TimeFrame.CheckInterval
        });
    }
}
