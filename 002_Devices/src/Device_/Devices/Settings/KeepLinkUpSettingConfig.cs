/*
 * Serves a "Keep Link Up" enum setting that is stored in the service's device database rather than
 * read from the device. It exists only for devices whose LensProductId is in a fixed set. Reads
 * load the stored value, falling back to the first possible value when none is saved, and the list
 * update adds the setting only if it is missing. Writes check the value against the two allowed
 * strings, save it, then raise the change; an unsupported device, a bad value or a failed save
 * each return false.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;
using Microsoft.Extensions.Logging;

#nullable enable

namespace LensControlService.Devices.Settings
{
    internal sealed class KeepLinkUpSettingConfig : SettingConfigBase
    {
        /// <summary>
        /// Order matters: index 0 is both the fallback when nothing is stored and the
        /// DefaultEnumValue in the metadata. This same list instance is handed out as
        /// PossibleValues in every created setting.
        /// </summary>
        private static readonly List<string> possibleValues = new()
        {
            "Active Only During Call",
            "Always Active"
        };

        /// <summary>
        /// Matched case-insensitively, so "AB03" and "ab03" both count as supported.
        /// </summary>
        private static readonly HashSet<string> supportedLensProductIds = new(StringComparer.OrdinalIgnoreCase)
        {
            "ab03", "ab04", "ab05", "ab06", "ab07", "ab08", "ab09", "ab0a",
            "ac01", "ac11", "ac20",
            "ac21", "ac22", "ac27", "ac28", "ac29", "ac2a", "ac2b", "ac31", "ac32",
            "ac33", "ac34", "ac35", "ac36", "ac37", "ac38", "ac39", "ac3a", "ac3b"
        };

        private readonly IDevicesDatabase devicesDatabase;
        private readonly ILogger<KeepLinkUpSettingConfig> logger;

        public KeepLinkUpSettingConfig(string settingName, IDevicesDatabase devicesDatabase, ILoggerFactory loggerFactory) : base(settingName)
        {
            this.devicesDatabase = devicesDatabase;
            this.logger = loggerFactory.CreateLogger<KeepLinkUpSettingConfig>();
        }

        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            if (!IsSupported(device))
            {
                // Unsupported devices get null instead of a setting.
                return null;
            }

            var value = await LoadValueAsync(device.DeviceId, CancellationToken.None);
            return CreateSetting(value);
        }

        public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Returning early when an entry with this name already exists keeps repeated list
            // updates from adding duplicates.
            if (!IsSupported(device) || existingSettings.Any(s => s.Name == this.SettingName))
            {
                return;
            }

            var value = await LoadValueAsync(device.DeviceId, CancellationToken.None);
            existingSettings.Add(CreateSetting(value));
        }

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            if (!IsSupported(device))
            {
                this.logger.LogWarning("Rejected Keep Link Up update for unsupported device {DeviceId} (LensProductId {LensProductId})", device.DeviceId, device.LensProductId);
                return false;
            }

            // ToString lets a non-string value through if its text matches exactly. The match is
            // case-sensitive, so "always active" is rejected.
            var value = data.SettingValue?.ToString();
            if (string.IsNullOrEmpty(value) || !possibleValues.Contains(value))
            {
                this.logger.LogWarning("Rejected unsupported Keep Link Up value '{Value}' for device {DeviceId}", value, device.DeviceId);
                return false;
            }

            try
            {
                await this.devicesDatabase.SaveSettingAsync(device.DeviceId, "Keep Link Up", value, cancellationToken);
                // The change is raised only after the save succeeds; an exception from the save or
                // from the raise lands in the catch and yields false.
                InvokeSettingChanged(CreateSetting(value));
                return true;
            }
            catch (Exception ex)
            {
                this.logger.LogError(ex, "Failed to save Keep Link Up setting for device, Message: '{ExMessage}'", ex.Message);
                return false;
            }
        }

        private static bool IsSupported(IAttachedDevice device)
        {
            // A null LensProductId is simply not found, so such a device counts as unsupported.
            return supportedLensProductIds.Contains(device.LensProductId);
        }

        private async Task<string> LoadValueAsync(string deviceId, CancellationToken cancellationToken)
        {
            // Example: nothing stored (null) gives "Active Only During Call"; any stored string,
            // even one outside the allowed list, is returned as is.
            return await this.devicesDatabase.LoadSettingAsync(deviceId, "Keep Link Up", cancellationToken) ?? possibleValues[0];
        }

        private static Setting CreateSetting(string value)
        {
            return new Setting
            {
                Name = "Keep Link Up",
                Value = value,
                ValueEnum = value,
                Meta = new BusListSettingsMetadata
                {
                    Type = "enum",
                    PossibleValues = possibleValues,
                    DefaultEnumValue = possibleValues[0],
                    Visible = true,
                    Enabled = true
                }
            };
        }
    }
}
