/*
 * Hides the custom-button setting whenever its possible values include "Microsoft Teams", and it
 * does this on fetch, on device change and when the settings list is built. On each change it also
 * infers whether Teams is running, which is the case when "Microsoft Teams" is the only possible
 * value. It raises a separate running-state setting only when that inferred state flips. When a
 * changed setting ends up hidden on a device other than a ConnectBox, virtual settings derived
 * from it for providers and for behavior are raised to observers.
 */
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.Devices.Settings.SettingConfigInheritanceBases;
using LensControlService.ValnenexDeviceApi;

#nullable enable

namespace LensControlService.Devices.Settings
{
    internal sealed class CustomButtonSettingConfig : CustomButtonSettingsConfigBase
    {
        private readonly IDeviceOperations deviceOperations;
        /// <summary>
        /// Starts false, so the first change whose only value is "Microsoft Teams" raises a
        /// running-state event, while a list with Teams among other values raises nothing.
        /// </summary>
        private bool isMsTeamsRunning;

        public CustomButtonSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
        {
            var setting = await this.deviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, this.SettingName, CancellationToken.None);

            // Visibility is recomputed on every fetch because it depends on the possible values
            // the device returns right now.
            ChangeVisibilityBasedOnTeamsOptionPresent(setting);

            return setting;
        }

        public override Setting OnSettingChanged(Setting changedSetting, IAttachedDevice device)
        {
            ChangeVisibilityBasedOnTeamsOptionPresent(changedSetting);
            // Visibility is set first, so the hidden check below sees the value computed from this
            // change.
            TryDetectAndUpdateMsTeamsRunningState(changedSetting);

            if (!changedSetting.Meta.Visible && device.DeviceType != Utilities.DeviceType.ConnectBox)
            {
                // Update custom button provider and behaviour settings on observers if button is hidden.
                InvokeSettingChanged(this.CreateVirtualSettingForProvidersOnly(changedSetting));
                InvokeSettingChanged(this.CreateVirtualSettingForBehaviorOnly(changedSetting));
            }
            return changedSetting;
        }


        public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
        {
            // Only the first entry with this setting's name is adjusted; if there is none, the
            // list is left untouched.
            var microsoftTeamsSetting = existingSettings.FirstOrDefault(s => s.Name == this.SettingName);
            if (microsoftTeamsSetting != null)
            {
                ChangeVisibilityBasedOnTeamsOptionPresent(microsoftTeamsSetting);
            }
        }

        private void ChangeVisibilityBasedOnTeamsOptionPresent(Setting setting)
        {
            // Example: values {"Microsoft Teams"} or {"Microsoft Teams","Other"} give hidden;
            // {"Other"} gives visible.
            setting.Meta.Visible = !setting.Meta.PossibleValues.Contains("Microsoft Teams");
        }

        private void TryDetectAndUpdateMsTeamsRunningState(Setting changedSetting)
        {
            if (changedSetting.Meta.PossibleValues.Contains("Microsoft Teams"))
            {
                // Example: {"Microsoft Teams"} has count 1, so running is true; {"Microsoft
                // Teams","Other"} gives false. If Teams is absent, the stored state is not
                // touched.
                UpdateMsTeamsRunningState(changedSetting.Meta.PossibleValues.Count == 1);
            }
        }
        private void UpdateMsTeamsRunningState(bool state)
        {
            // Notifies only on transitions, so repeated changes with the same state raise nothing.
            if (this.isMsTeamsRunning != state)
            {
                this.isMsTeamsRunning = state;

                InvokeSettingChanged(new Setting
                {
                    Name = "Custom Button Microsoft Teams Running State",
                    Value = state,
                    ValueBool = state
                });
            }
        }
    }
}
