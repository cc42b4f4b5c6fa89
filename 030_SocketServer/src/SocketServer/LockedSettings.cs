using System.Collections.Concurrent;
using LensControlService.Events;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;
using UpdateAppSettings = LensControlService.LensServiceApi.Messages.UpdateAppSettings;

namespace LensControlService.LensServiceApi.SocketServer;

/// <summary>
/// Tracks which application settings have been locked, keyed by device ID.
///
/// Subscribes to:
///   - LockedSettingUpdated            — lock / unlock a setting
///   - ClearLockedSettings             — clear locks for one device or all devices
///   - LensCloudRegistrationTerminated — cleared on log-out
///   - LensCloudRegistrationComplete   — replay locked application settings
/// </summary>
internal sealed class LockedSettings
{
    private readonly ILogger<LockedSettings> logger;
    private readonly Func<string> getApplicationId;
    private readonly ISubscription subscription;

    /// <summary>deviceId → locked settings for that device.</summary>
    private readonly ConcurrentDictionary<string, LockedSetting[]> deviceIdToLockedSetting = new();

    /// <summary>Raised after an IoT reconnect to push locked app settings to the client.</summary>
    public event Action<UpdateAppSettings>? SendLockedAppSettings;

    /// <summary>
    /// Physical settings behind the "Mute Reminder Compound" setting.
    /// The compound counts as locked when any of these is locked.
    /// </summary>
    private static readonly string[] muteReminderCompoundPhysicalSettings =
    [
        "Mute Reminder",
        "Mute Reminder Time",
    ];

    // ── Construction ──────────────────────────────────────────────────────────

    public LockedSettings(
        ILogger<LockedSettings> logger,
        ISubscription subscription,
        Func<string> getApplicationId)
    {
        this.logger = logger;
        this.subscription = subscription;
        this.getApplicationId = getApplicationId;

        subscription.RegisterBlocking<LensCloudRegistrationComplete>(HandleLensCloudRegistrationComplete);
        subscription.RegisterBlocking<LockedSettingUpdated>(HandleLockedSettingUpdated);
        subscription.RegisterBlocking<ClearLockedSettings>(HandleClearLockedSettings);
        subscription.RegisterBlocking<LensCloudRegistrationTerminated>(HandleUserLoggedOut);
    }

    // ── Public query API ──────────────────────────────────────────────────────

    public bool CheckIfSettingIsLocked(string deviceId, string settingName)
    {
        // The compound is locked when either of its physical settings is.
        if (settingName == "Mute Reminder Compound")
        {
            // The recursion ends after one level, because the physical names are not the compound
            // name.
            return muteReminderCompoundPhysicalSettings.Any(physical =>
                CheckIfSettingIsLocked(deviceId, physical));
        }

        return deviceIdToLockedSetting.TryGetValue(deviceId, out var locked)
            && locked.Any(s => s.SettingName == settingName);
    }

    /// <summary>
    /// Return a copy of <paramref name="metadata"/> with every locked setting patched to
    /// Enabled=false and status=Locked.
    /// </summary>
    public DeviceSettingsMetadata ApplyLockedSetting(DeviceSettingsMetadata metadata)
    {
        var patchedSettings = metadata.Settings
            .Select(s => CheckIfSettingIsLocked(metadata.DeviceId, s.Name)
                ? s with { Meta = s.Meta with
                    {
                        Enabled = false,
                        Statuses = (s.Meta.Statuses ?? Array.Empty<SettingStatus>()).Append(SettingStatus.Locked)
                    } }
                : s)
            .ToList();

        // Only Settings is replaced. The caller's metadata and its list are left untouched.
        return metadata with { Settings = patchedSettings };
    }

    /// <summary>
    /// Apply locked settings directly to a live device setting.
    /// Replaces the incoming setting's Meta with a copy that has Enabled=false and Status=Locked
    /// if the setting is currently locked; otherwise returns the setting unchanged.
    /// </summary>
    public Setting ApplyLockedSetting(DeviceSettingValueRead incomingEvent)
    {
        var setting = incomingEvent.Setting;
        if (CheckIfSettingIsLocked(incomingEvent.DeviceId, setting.Name))
        {
            setting = setting with
            {
                Meta = setting.Meta with
                {
                    Enabled  = false,
                    Statuses = (setting.Meta.Statuses ?? Array.Empty<SettingStatus>()).Append(SettingStatus.Locked)
                }
            };
        }
        return setting;
    }

    // ── Event handlers ────────────────────────────────────────────────────────

    private void HandleLockedSettingUpdated(LockedSettingUpdated incomingEvent)
    {
        // LockSetting is nullable, and a null value changes nothing.
        if (incomingEvent.LockSetting == true)
        {
            var lockedSetting = new LockedSetting(incomingEvent.SettingName, incomingEvent.Value);

            deviceIdToLockedSetting.AddOrUpdate(
                incomingEvent.DeviceId,
                [lockedSetting],
                (_, existing) =>
                {
                    // Only one entry per setting name is kept, so re-locking replaces the stored
                    // value. The stored array is swapped for a new one and never changed in place.
                    // Readers therefore always see a whole snapshot, and the factory can safely
                    // rerun under contention.
                    return existing.Any(s => s.SettingName == incomingEvent.SettingName)
                        ? existing.Select(s => s.SettingName == incomingEvent.SettingName ? lockedSetting : s).ToArray()
                        : [..existing, lockedSetting];
                });
        }
        else if (incomingEvent.LockSetting == false)
        {
            // Skipping unknown devices stops AddOrUpdate from inserting an empty array for a
            // device that never had locks.
            if (!deviceIdToLockedSetting.ContainsKey(incomingEvent.DeviceId))
                return;

            var updated = deviceIdToLockedSetting.AddOrUpdate(
                incomingEvent.DeviceId,
                [],
                (_, existing) => existing.Where(s => s.SettingName != incomingEvent.SettingName).ToArray());

            // This overload removes the entry only while it still holds this exact (now empty)
            // array. A lock added concurrently by another thread is kept rather than dropped.
            if (updated.Length == 0)
                deviceIdToLockedSetting.TryRemove(new KeyValuePair<string, LockedSetting[]>(incomingEvent.DeviceId, updated));
        }
    }

    private void HandleClearLockedSettings(ClearLockedSettings incomingEvent)
    {
        // A null or empty DeviceId means every device.
        if (string.IsNullOrEmpty(incomingEvent.DeviceId))
        {
            logger.LogInformation("Clearing locked settings for all devices");
            deviceIdToLockedSetting.Clear();
        }
        else
        {
            logger.LogInformation("[{DeviceId}] Clearing locked settings", incomingEvent.DeviceId);
            deviceIdToLockedSetting.TryRemove(incomingEvent.DeviceId, out _);
        }
    }

    /// <summary>
    /// Registration terminated.
    /// Clear all locks and publish <see cref="ClearLockedSettings"/>.
    /// </summary>
    private void HandleUserLoggedOut(LensCloudRegistrationTerminated user)
    {
        logger.LogInformation("User logged out, now clearing locked settings for all devices");
        deviceIdToLockedSetting.Clear();
        // This class also receives the ClearLockedSettings it publishes here. That handler does
        // not publish anything, so there is no loop.
        subscription.Publish(new ClearLockedSettings());
    }

    /// <summary>
    /// An IoT connection was (re-)established. Push all current locked application
    /// settings down to the client so controls render as locked immediately.
    /// </summary>
    private void HandleLensCloudRegistrationComplete(LensCloudRegistrationComplete evt)
    {
        // Application settings are stored under the application ID as their device key.
        var applicationId = getApplicationId();
        if (applicationId is null ||
            !deviceIdToLockedSetting.TryGetValue(applicationId, out var lockedSettings) ||
            lockedSettings.Length == 0)
        {
            logger.LogDebug("No locked application settings to replay on IoT reconnect");
            return;
        }

        logger.LogInformation(
            "Resending {Count} locked application setting(s) to client after IoT reconnect",
            lockedSettings.Length);

        // ToDictionary throws on duplicate keys. The lock handler keeps setting names unique per
        // key, so this holds. A null value becomes an empty string.
        var settings = lockedSettings.ToDictionary(
            s => s.SettingName,
            s => new AppSetting
            {
                Value   = s.Value?.ToString() ?? string.Empty,
                Enabled = false,
                Statuses = [SettingStatus.Locked],
            });

        // With no subscribers, nothing is sent.
        SendLockedAppSettings?.Invoke(new UpdateAppSettings { Settings = settings });
    }
}
