/*
 * Shapes the camera tracking mode setting. It narrows the offered modes to those listed for the
 * camera's lens product id, and shows or hides the pan/tilt/zoom and auto-tracking child settings
 * to suit the chosen mode. GetAsync and UpdateSettingList both pass the setting through
 * SetPossibleTrackingMode. GetAsync and OnSettingChangedAsync then hand it to
 * SetRelatedSettingsAsync, which drives the base ChangeChildSettingsVisibilityAsync. The last mode
 * handled on a change is kept in a field, so a repeated notice of the same mode skips the
 * visibility work.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    /// <summary>
    /// Handles individual camera tracking mode requests.
    /// </summary>
    internal class CameraTrackingModeSettingConfig : SettingConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        /// <summary>
        /// Last tracking mode handled by OnSettingChangedAsync; it starts null and is held per
        /// instance, not per device id.
        /// </summary>
        private string? state;
        /// <summary>
        /// Keyed by lens product id; ids not listed keep whatever possible values the device
        /// reported.
        /// </summary>
        private readonly Dictionary<string, List<string>> supportedTrackingModesForCameras = new()
        {
            //Kirk SIP
            { "9290", ["Off", "Group Framing"] },

            //RPGT
            { "92b2", ["Off", "Group Framing", "Speaker Framing", "Gallery", "Conversation", "Presenter"]},

            //Ragnaras
            { "9217", ["Off", "Group Framing", "Speaker Framing", "Gallery", "Conversation", "Presenter"] },

            //Kirk USB
            { "9204", ["Off"] },

            //Hello Kitty
            { "92a1", ["Off", "Group Framing", "Speaker Framing", "Gallery"] },

            //Kirk 60
            { "92c6", ["Off", "Group Framing", "Speaker Framing", "Gallery"] },

            // Pip
            { "9294", ["Off", "Group Framing", "Presenter"] },

            //TRA
            { "92d8", ["Off", "Group Framing", "Speaker Framing", "Gallery"] }
        };


        public CameraTrackingModeSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        /// <summary>
        /// Only send the child settings when they are visible (i.e. 'Off') as per the setting.
        /// </summary>
        public override async Task<Setting?> OnSettingChangedAsync(Setting changedSetting, IAttachedDevice device)
        {
            var trackingModeValue = changedSetting.Value?.ToString();
            // For the same mode as last time, the setting is returned unchanged and child
            // visibility is not touched again; a null value matches the initial null state.
            if (state == trackingModeValue)
            {
                return changedSetting;
            }

            state = trackingModeValue;
            // A null mode is passed on as an empty string, which falls to the default case after
            // the PTZ update.
            return await SetRelatedSettingsAsync(trackingModeValue ?? "", changedSetting, device);
        }

        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            var getSettings = await deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, SettingName, CancellationToken.None);
            if (getSettings is not null)
            {
                var possibleTrackingModeSetting = SetPossibleTrackingMode(device, getSettings);

                // GetAsync does not update state, so a later change to the same mode still repeats
                // the visibility work.
                return await SetRelatedSettingsAsync(possibleTrackingModeSetting.Value?.ToString() ?? "", possibleTrackingModeSetting, device);
            }
            return null;
        }

        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Only the first setting with this name is replaced; it is removed and the reshaped
            // copy is appended at the end of the list.
            var setting = existingSettings.FirstOrDefault(s => s.Name == this.SettingName);
            if (setting is not null)
            {
                existingSettings.Remove(setting);

                var possibleTrackingModeSetting = SetPossibleTrackingMode(device, setting);
                existingSettings.Add(possibleTrackingModeSetting);
            }
        }

        private Setting SetPossibleTrackingMode(IAttachedDevice device, Setting setting)
        {
            if (!supportedTrackingModesForCameras.TryGetValue(device.LensProductId, out var value))
            {
                return setting;
            }

            // The copy gets brand-new metadata that keeps only Type from the original; any other
            // metadata the device sent is dropped, and the default becomes Off.
            return setting with
            {
                Meta = new BusListSettingsMetadata
                {
                    PossibleValues = value,
                    Type = setting.Meta.Type,
                    DefaultValue = "Off"
                }
            };
        }

        private async Task<Setting> SetRelatedSettingsAsync(string changedParentSettingValue, Setting changedSetting, IAttachedDevice device)
        {
            var autoTrackingChildSettings = new List<string> { "Camera Movement", "Tracking Speed", "Frame Size", "Maximum Zoom" };
            var ptzSettings = new List<string> { "Pan", "Tilt", "Zoom" };

            // Change visibilities of child settings
            var isPtzVisible = changedParentSettingValue == "Off";
            // PTZ controls show only for Off and are updated first for every mode, including
            // unknown ones; this call's returned setting is discarded, and the switch below
            // decides what is returned.
            await this.ChangeChildSettingsVisibilityAsync(changedSetting, device, ptzSettings, _ => isPtzVisible);

            switch (changedParentSettingValue)
            {
                case "Off":
                    return await this.ChangeChildSettingsVisibilityAsync(changedSetting, device, autoTrackingChildSettings, x => x.Value?.ToString() != "Off");
                case "Group Framing":
                case "Speaker Framing":
                    return await this.ChangeChildSettingsVisibilityAsync(changedSetting, device, autoTrackingChildSettings, _ => true);
                case "Presenter":
                    // Presenter shows speed and frame size but hides movement and maximum zoom;
                    // only the second call's result is returned.
                    await this.ChangeChildSettingsVisibilityAsync(changedSetting, device, ["Tracking Speed", "Frame Size"], _ => true);
                    return await this.ChangeChildSettingsVisibilityAsync(changedSetting, device, ["Camera Movement", "Maximum Zoom"], _ => false);
                case "Conversation":
                case "Gallery":
                case "People Framing":
                    // People Framing is handled here even though no entry in the product table
                    // lists it.
                    return await this.ChangeChildSettingsVisibilityAsync(changedSetting, device, autoTrackingChildSettings, _ => false);
                default:
                    // An unrecognised mode, including an empty one, leaves the auto-tracking
                    // children as they were.
                    return changedSetting;
            }
        }

        /// <summary>
        /// Returns false for Gallery, People Framing and Off, and true for every other string,
        /// including an empty one.
        /// </summary>
        public static bool IsChildSettingVisible(string trackingModeValue)
        {
            return
                trackingModeValue is not ("Gallery" or
                                          "People Framing" or
                                          "Off");
        }
    }
}
