/*
 * Tracks what blocks device operations: two update-in-progress flags, and a call found either in
 * softphone reports held here or in device call states fetched through the
 * GetDeviceCallStatesAsync event. Each setter stores its flag and then recomputes the combined
 * state. That raises OnInCallStateChanged when the call state flips and OnBlockingStateUnblocked
 * when a blocked state clears. The battery flag is only stored and read.
 */
using System.Collections.Concurrent;
using LensControlService.Interfaces;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices
{
    /// <summary>
    /// The single blocking state of the service, fed by <see cref="DeviceBlockingStateBackgroundService"/>.
    /// </summary>
    public sealed class DeviceBlockingState : IDeviceBlockingState
    {
        private readonly ILogger<DeviceBlockingState> logger;
        /// <summary>
        /// Keyed by source, so each softphone reports only its own call, and a source counts as in
        /// a call until it reports false.
        /// </summary>
        private readonly ConcurrentDictionary<string, bool> softphoneInCallStates = new();
        private readonly SemaphoreSlim stateLock = new(1, 1);
        private volatile bool deviceDfuInProgress;
        private volatile bool lensDesktopUpdateInProgress;
        private volatile bool onBattery;
        /// <summary>
        /// The results of the last UpdateAsync, used to detect changes; both start false, so the
        /// first update raises OnInCallStateChanged only if a call is already on, and never raises
        /// the unblock event.
        /// </summary>
        private bool lastInCall;
        private bool lastBlocked;

        public DeviceBlockingState(ILogger<DeviceBlockingState> logger)
        {
            this.logger = logger;
        }

        public event Func<bool, Task<ConcurrentDictionary<string, bool>>>? GetDeviceCallStatesAsync;

        public event Action? OnBlockingStateUnblocked;

        public event Action<bool>? OnInCallStateChanged;

        public bool IsDeviceDfuInProgress => deviceDfuInProgress;

        public bool OnBattery => onBattery;

        public async Task RefreshCallState(bool queryDevices)
        {
            var devices = await GetDeviceStatesAsync(queryDevices);
            await UpdateAsync(softphoneInCallStates.Values.Any(inCall => inCall) || devices.Values.Any(inCall => inCall));
        }

        public async Task SetDeviceDfuInProgress(bool inProgress)
        {
            deviceDfuInProgress = inProgress;
            // False takes the device call states as last reported instead of reading each device.
            await RefreshCallState(false);
        }

        public async Task SetLensDesktopUpdateInProgress(bool inProgress)
        {
            lensDesktopUpdateInProgress = inProgress;
            await RefreshCallState(false);
        }

        public async Task SetSoftphoneInCallStatus(string source, bool inCall)
        {
            softphoneInCallStates[source] = inCall;
            await RefreshCallState(false);
        }

        public void SetSystemBatteryState(bool onBattery)
        {
            this.onBattery = onBattery;
        }

        public async Task<bool> IsInCallAsync()
        {
            return softphoneInCallStates.Values.Any(inCall => inCall) || (await GetDevicesInCallAsync()).Values.Any(inCall => inCall);
        }

        public async Task<bool> IsBlockedAsync()
        {
            return await GetBlockingReasonAsync(includeCallConnectedState: true) is not null;
        }

        /// <summary>
        /// Reasons are checked in a fixed order and the first one found is returned; the call check
        /// reads every device, which callers skip by passing false.
        /// </summary>
        public async Task<string?> GetBlockingReasonAsync(bool includeCallConnectedState)
        {
            if (deviceDfuInProgress)
            {
                return "a device firmware update is in progress";
            }

            if (lensDesktopUpdateInProgress)
            {
                return "a Lens Desktop update is in progress";
            }

            return includeCallConnectedState && await IsInCallAsync() ? "the user is in a call" : null;
        }

        public Task<ConcurrentDictionary<string, bool>> GetDevicesInCallAsync() => GetDeviceStatesAsync(queryDevices: true);

        private async Task<ConcurrentDictionary<string, bool>> GetDeviceStatesAsync(bool queryDevices)
        {
            var handler = GetDeviceCallStatesAsync;
            // With no subscriber, no device counts as being in a call.
            return handler is null ? new ConcurrentDictionary<string, bool>() : await handler(queryDevices);
        }

        private async Task UpdateAsync(bool inCall)
        {
            bool inCallChanged;
            bool unblocked;
            // The lock makes comparing and storing the last states one step, so two concurrent
            // updates cannot both report the same change; the events fire after release, outside
            // the lock.
            await stateLock.WaitAsync();
            try
            {
                bool blocked = inCall || deviceDfuInProgress || lensDesktopUpdateInProgress;
                inCallChanged = inCall != lastInCall;
                // Example: lastBlocked is true during a firmware update;
                // SetDeviceDfuInProgress(false) with no call gives blocked false, so unblocked is
                // true and OnBlockingStateUnblocked fires once; the next refresh finds lastBlocked
                // false and fires nothing.
                unblocked = lastBlocked && !blocked;
                lastInCall = inCall;
                lastBlocked = blocked;
            }
            finally
            {
                stateLock.Release();
            }

            if (inCallChanged)
            {
                logger.LogInformation("In-call state changed to {InCall}", inCall);
                OnInCallStateChanged?.Invoke(inCall);
            }

            if (unblocked)
            {
                logger.LogInformation("Nothing blocks device operations any more");
                OnBlockingStateUnblocked?.Invoke();
            }
        }
    }
}
