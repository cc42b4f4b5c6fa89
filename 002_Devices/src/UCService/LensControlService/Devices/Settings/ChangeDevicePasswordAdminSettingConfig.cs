/*
 * Turns a password change request into a write to the device's own password setting and reports
 * the result as an event. A read only returns the setting's name. A write either publishes a
 * success or failure event, or lets a cancellation escape with no event.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.Events;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Handles a "Change password" request: writes the old and new password to the device's "Change Device Password"
    /// setting, which has no value to read back, and publishes the outcome as <see cref="DevicePasswordChangedReceived"/>.
    /// </summary>
    internal sealed class ChangeDevicePasswordAdminSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// The device-side setting that every request is redirected to, whatever name this config
        /// was registered under.
        /// </summary>
        private const string ChangeDevicePasswordSetting = "Change Device Password";

        private readonly IDeviceOperations deviceOperations;
        private readonly ISubscription subscription;

        internal ChangeDevicePasswordAdminSettingConfig(string settingName, IDeviceOperations deviceOperations, ISubscription subscription) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
            this.subscription = subscription;
        }

        /// <summary>
        /// Returns a setting that carries only the name, so a read shows that the setting exists
        /// but never exposes a value.
        /// </summary>
        public override Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
            => Task.FromResult<Setting?>(new Setting { Name = this.SettingName });

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            try
            {
                // SkipVerification is set because the device has nothing to read back and compare
                // after the write. The rest of the request data is copied unchanged by the
                // with-expression.
                await deviceOperations.SetSettingAsync(data with { SettingName = ChangeDevicePasswordSetting, SkipVerification = true }, cancellationToken);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                // Any failure other than cancellation is reported to subscribers with the
                // exception message and becomes a false result instead of being rethrown.
                subscription.Publish(new DevicePasswordChangedReceived { DeviceId = device.DeviceId, Status = false, ErrorDesc = e.Message });
                return false;
            }

            subscription.Publish(new DevicePasswordChangedReceived { DeviceId = device.DeviceId, Status = true });
            return true;
        }
    }
}
