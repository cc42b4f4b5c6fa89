/*
 * Keeps the shared device blocking state in step with events from the bus. Attach, detach and
 * settings events build three per-device maps: each device's bus id, the name of the call-status
 * setting it supports, and the last in-call value read from that setting. When a read flips a
 * device's in-call value, a call-state refresh is started. Softphone and device call-connection
 * events, DFU schedule changes, desktop update progress and system battery changes are passed
 * straight to IDeviceBlockingState. GetDeviceCallStatesAsync is hooked onto that state object
 * during initialization and unhooked in Shutdown.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.Interfaces;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;
using Microsoft.Extensions.Logging;
using DeviceAttached = LensControlService.Events.DeviceAttached;
using DeviceDetached = LensControlService.Events.DeviceDetached;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.Devices
{
    /// <summary>
    /// A background service responsible for tracking whether any managed device should be 
    /// considered "blocked", because device operations can interfere with characteristics previously 
    /// identified as important by the device user.  This service listens on the event bus and maintains
    /// a single state which other services within this process may query to determine whether certain actions
    /// are allowed or not.
    /// 
    /// For example, certain firmware upgrade operations should not be performed while a device is actively 
    /// being used.  An example would be device camera frames being sent to a video call (if the end-user wants 
    /// to avoid video call disruptions).
    /// </summary>
    /// 
    public sealed partial class DeviceBlockingStateBackgroundService : EventHandlingBackgroundService
    {
        /// <summary>
        /// Call statuses are compared to this value ignoring case. Any other value, including null,
        /// counts as not in a call.
        /// </summary>
        const string CallConnectionStatusConnected = @"connected";
        /// <summary>
        /// Every SoftphoneInCallUpdated is reported under this fixed source, while device
        /// call-connection changes use the event's own Source.
        /// </summary>
        const string ClientApiSourceId = @"Client API";
        const int CallStateQueryTimeoutSeconds = 5;

        readonly IDeviceOperations deviceOperations;
        readonly IDeviceBlockingState deviceBlockingState;
        /// <summary>
        /// Maps a device id to the one call-status setting name found in that device's metadata.
        /// Value reads for any other setting are ignored.
        /// </summary>
        readonly ConcurrentDictionary<string, string> deviceCallStatusSettings = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps a device id to its primary connection bus device id, filled on attach and cleared
        /// on detach.
        /// </summary>
        readonly ConcurrentDictionary<string, string> deviceBusIds = new ConcurrentDictionary<string, string>();
        /// <summary>
        /// Maps a device id to the last computed in-call flag. A missing entry is read as false.
        /// </summary>
        readonly ConcurrentDictionary<string, bool> deviceInCallStates = new ConcurrentDictionary<string, bool>();

        public DeviceBlockingStateBackgroundService(
            ILogger<DeviceBlockingStateBackgroundService> logger,
            IDeviceOperations deviceOperations,
            IDeviceBlockingState deviceBlockingState,
            IBus eventBus
        )
            : base(logger, nameof(DeviceBlockingStateBackgroundService), eventBus)
        {
            this.deviceOperations = deviceOperations;
            this.deviceBlockingState = deviceBlockingState;


            // Only the two call-status handlers are async and registered non-blocking. Every other
            // handler is synchronous and registered blocking.
            subscription.RegisterBlocking<DeviceAttached>(HandleDeviceAttached)
                        .RegisterBlocking<DeviceDetached>(HandleDeviceDetached)
                        .RegisterBlocking<DeviceSettingsMetadataRead>(HandleDeviceSettingsMetadataRead)
                        .RegisterBlocking<DeviceSettingValueRead>(HandleDeviceSettingValueRead)
                        .RegisterNonBlocking<SoftphoneInCallUpdated>(HandleSoftphoneInCallUpdated)
                        .RegisterNonBlocking<DeviceCallConnectionStatusChanged>(HandleDeviceCallConnectionStatusChanged)
                        .RegisterBlocking<DfuStatusChanged>(HandleDfuStatusChanged)
                        .RegisterBlocking<LensDesktopUpdateStatusEvent>(HandleLensDesktopUpdateStatusChange)
                        .RegisterBlocking<SystemBatteryStateChanged>(HandleSystemBatteryStateChanged);
        }

        protected override async Task InitializeAsync(CancellationToken gracefulShutdownToken)
        {
            // Paired with the removal in Shutdown, so the handler is attached only while the
            // service runs.
            deviceBlockingState.GetDeviceCallStatesAsync += GetDeviceCallStatesAsync;
        }

        protected override void Shutdown(CancellationToken ungracefulShutdownToken)
        {
            deviceBlockingState.GetDeviceCallStatesAsync -= GetDeviceCallStatesAsync;
        }

        void HandleDeviceDetached(DeviceDetached deviceDetatched)
        {
            // All three per-device entries are dropped. A reattached device therefore has no
            // remembered setting and starts from an in-call value of false.
            deviceBusIds.TryRemove(deviceDetatched.Properties.DeviceId, out _);
            deviceCallStatusSettings.TryRemove(deviceDetatched.Properties.DeviceId, out _);
            deviceInCallStates.TryRemove(deviceDetatched.Properties.DeviceId, out _);
        }

        void HandleDeviceAttached(DeviceAttached deviceAttached)
        {
            // TryAdd keeps the existing bus id if the same device id is attached again before a
            // detach.
            deviceBusIds.TryAdd(deviceAttached.Properties.DeviceId, deviceAttached.Properties.PrimaryConnectionBusDeviceId);
        }

        async Task HandleDeviceCallConnectionStatusChanged(DeviceCallConnectionStatusChanged statusChanged)
        {
            // For example, "Connected" gives true, while "ringing" or a null status gives false.
            bool inCall = EqualsIgnoreCase(statusChanged.CallStatus, CallConnectionStatusConnected);

            await deviceBlockingState.SetSoftphoneInCallStatus(statusChanged.Source, inCall);
        }

        async Task HandleSoftphoneInCallUpdated(SoftphoneInCallUpdated softphoneInCallUpdated)
        {
            await deviceBlockingState.SetSoftphoneInCallStatus(ClientApiSourceId, softphoneInCallUpdated.InCall);
        }

        void HandleDeviceSettingsMetadataRead(DeviceSettingsMetadataRead metadata)
        {
            // Takes the first setting that matches either name, so a device exposing both uses
            // whichever comes first in its metadata.
            Setting supportedSetting = metadata.SettingsMetadata
                .FirstOrDefault(s => s.Name == "Call Status Check InCall" || s.Name == "Headset Call Status");

            if (supportedSetting is not null)
            {
                // A later metadata read replaces the stored name. Metadata that lacks both names
                // leaves any earlier entry in place.
                deviceCallStatusSettings.AddOrUpdate(metadata.DeviceId, supportedSetting.Name, (key, oldValue) =>
                {
                    return supportedSetting.Name;
                });
            }
        }

        void HandleDeviceSettingValueRead(DeviceSettingValueRead deviceSettingValueRead)
        {
            // The conditions short-circuit, so HandleInCallSetting runs, and updates the stored
            // state, only for the device's own call-status setting. The refresh starts only when
            // the stored value actually changed.
            if (deviceCallStatusSettings.TryGetValue(deviceSettingValueRead.DeviceId, out string settingName) &&
                deviceSettingValueRead.Setting.Name == settingName &&
                HandleInCallSetting(deviceSettingValueRead.DeviceId, deviceSettingValueRead.Setting))
            {
                if (logger.IsEnabled(LogLevel.Information))
                {
                    logger.LogInformation("Device call state change detected for {deviceId}, new call state: {newInCall}",
                        deviceSettingValueRead.DeviceId, deviceInCallStates.GetValueOrDefault(deviceSettingValueRead.DeviceId, false));
                }

                // Use tasks tracker, as this event can be noisy
                tasksTracker.Run(() => deviceBlockingState.RefreshCallState(false));
            }
        }

        bool HandleInCallSetting(string deviceId, Setting setting)
        {
            // For example, the first read of true compares against the default false and returns
            // true. A second true read then returns false, so no refresh repeats.
            bool lastInCallState = deviceInCallStates.GetValueOrDefault(deviceId, false);

            bool inCall = IsInCall(setting);
            deviceInCallStates.AddOrUpdate(deviceId, inCall, (key, oldValue) =>
            {
                return inCall;
            });

            return inCall != lastInCallState;
        }

        bool IsInCall(Setting setting)
        {
            return setting.Name switch
            {
                "Call Status Check InCall" => setting.ValueBool.GetValueOrDefault(),  // This setting is either set to 0/false or 1/true
                "Headset Call Status" => IsBluetoothDeviceInCall(setting),            // This setting is a 1 level deep struct array where each sub array contains a collection of key/value pairs, one of which is the "State" which should be something other than "Idle" when a BT headset is in a call
                _ => false,                                                           // This shouldn't happen as we filter the setting name in the DeviceBlockingStateBackgroundService
            };
        }

        bool IsBluetoothDeviceInCall(Setting setting)
        {
            // A null or empty struct array means no headset state is reported, which counts as not
            // in a call.
            if (setting.ValueStructArray is null || setting.ValueStructArray.Length == 0)
            {
                return false;
            }

            // Flattens every sub-array and keeps each entry named "State" in any letter case,
            // whatever sub-array it came from.
            List<BusListSettingsValueCompound> stateSettings = setting.ValueStructArray
                .SelectMany(compoundSettings => compoundSettings)
                .Where(compoundSetting => EqualsIgnoreCase(compoundSetting.Name, @"State"))
                .ToList();

            if (stateSettings.Count == 0)
            {
                return false;
            }

            // One non-idle state is enough. For example, "Idle" plus "Active" gives true, while
            // all "idle" gives false. A null Value formats as an empty string, which is not
            // "Idle", so it counts as in a call.
            return stateSettings.Any(compoundSetting => !EqualsIgnoreCase($"{compoundSetting.Value}", @"Idle"));
        }

        /// <summary>
        /// Invariant culture, ignoring case. Two nulls compare equal, and a null never equals a
        /// non-null value.
        /// </summary>
        static bool EqualsIgnoreCase(string value, string expectedValue) => string.Equals(value, expectedValue, StringComparison.InvariantCultureIgnoreCase);

        void HandleDfuStatusChanged(DfuStatusChanged status)
        {
            // when the schedule status is in an active download or install state, set the device dfu in progress state to blocked.
            if (status.ScheduleStatus == DfuStatus.Downloading ||
                status.ScheduleStatus == DfuStatus.Installing ||
                status.ScheduleStatus == DfuStatus.Scheduled ||
                status.DfuFileDownloadStatus == DownloadStatus.Downloading)
            {
                // The DFU flag is one value for all devices and only its transitions are
                // forwarded. A second device starting DFU changes nothing, and a terminal status
                // from any device clears the flag.
                if (!deviceBlockingState.IsDeviceDfuInProgress)
                {
                    // The setter's task is handed to the tracker instead of being awaited, because
                    // this handler is synchronous.
                    tasksTracker.Add(deviceBlockingState.SetDeviceDfuInProgress(true));
                    logger.LogInformation("Device DFU started for device {DeviceId}, further DFU operations will be paused until the DFU is complete.",
                        status.DeviceId);
                }
            }
            // when the schedule status is in a terminal state, set the device dfu in progress state to false.
            else if (status.ScheduleStatus == DfuStatus.Success ||
                     status.ScheduleStatus == DfuStatus.Completed ||
                     status.ScheduleStatus == DfuStatus.Failed ||
                     status.ScheduleStatus == DfuStatus.Cancelled ||
                     status.ScheduleStatus == DfuStatus.None ||
                     status.ScheduleStatus == DfuStatus.FailedToSchedule)
            {
                // Statuses in neither list leave the flag as it is.
                if (deviceBlockingState.IsDeviceDfuInProgress)
                {
                    tasksTracker.Add(deviceBlockingState.SetDeviceDfuInProgress(false));
                    logger.LogInformation("Device DFU completed for device {DeviceId} with status {Status}. Any pending DFU operations can now resume if needed.",
                        status.DeviceId, status.ScheduleStatus);
                }
            }
        }

        void HandleLensDesktopUpdateStatusChange(LensDesktopUpdateStatusEvent updateStatusEvent)
        {
            // Forwarded on every event without comparing to the current state, unlike the DFU and
            // battery handlers.
            tasksTracker.Add(deviceBlockingState.SetLensDesktopUpdateInProgress(updateStatusEvent.UpdateInProgress));

            if (updateStatusEvent.UpdateInProgress)
            {
                logger.LogInformation("Orbit Console update to version {Version} has started, further DFU operations will be paused until the DFU is complete",
                    updateStatusEvent.Version);
            }
            else
            {
                // Success is read only once the update is no longer in progress.
                string result = updateStatusEvent.Success ? "successfully" : "unsuccessfully";

                logger.LogInformation("Orbit Console update to version {Version} completed {Result}. Any pending DFU operations can now resume if needed.",
                    updateStatusEvent.Version, result);
            }
        }

        void HandleSystemBatteryStateChanged(SystemBatteryStateChanged batteryStateChanged)
        {
            // Only a real change of power source is logged and forwarded. The old value is read
            // from the shared state before it is overwritten.
            if (batteryStateChanged.OnBattery != deviceBlockingState.OnBattery)
            {
                logger.LogInformation("System battery state changed from {old} to {new}, updating device blocking state.",
                    deviceBlockingState.OnBattery ? "on battery" : "on AC power",
                    batteryStateChanged.OnBattery ? "on battery" : "on AC power");

                deviceBlockingState.SetSystemBatteryState(batteryStateChanged.OnBattery);
            }
        }
    }
}
