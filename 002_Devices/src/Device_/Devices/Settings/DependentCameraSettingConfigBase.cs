using System.Collections.Concurrent;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

#nullable enable

namespace LensControlService.Devices.Settings
{
    // Camera settings handling of scenarios when device has camera attached after it starts sending
    // it's serial number.
    // Each Lens derived from the base class specifies names of Lens supported setting that
    // may be renamed, for example
    // - Lens CodeCharacter Setting
    // - Lens Factory Reset Setting
    // We distinguish cases when camera is attached or detached or was not recognized by FW or was not recognized be service.
    // For each one of the cases service needs different logic to handle renaming of setting for Lens API clients.
    // Each SettingsConfig inheriting from this class should inherit from classes that implement supportedility for particular subfeature.

    internal class DependentCameraSettingConfigBase : SettingConfigBase
    {
        /// <summary>
        /// These names default to empty. A derived class must set the first three before GetAsync
        /// runs for a camera, otherwise it throws.
        /// </summary>
        protected virtual string DependentSettingName { get; set; } = "";
        protected virtual string RenamedSettingName { get; set; } = "";
        protected virtual string DefaultCameraSettingName { get; set; } = "";
        protected virtual string OriginalCameraSettingName { get; set; } = "";

        public readonly IDeviceOperations DeviceOperations;

        public DependentCameraSettingConfigBase(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            SettingName = settingName;
            DeviceOperations = deviceOperations;
        }

        /// <summary>
        /// This Method contains the logic of detecting what SettingName
        /// has been changed by Camera FW for current Camera during runtime. 
        ///
        /// CameraDeviceFW that are supported by our service may support dynamic renaming of device settings.
        /// We have to make sure that API clients would be able to execute proper device settings queries
        /// depending on the order of events. 
        /// 
        /// There are following scenarios:
        /// 1) Camera is plugged in when device and service are runningTransactions
        /// 
        ///   1.a) Camera was plugged in and FW has detected it already
        ///      1) Camera is sending serial number regularly to FW
        ///      2) FW may recognize with serial number camera or not
        ///      3) When Camera is setup and works it's serial number is reflected Setting query
        ///      4) When Camera goes offline it's serial number is reflected in Setting query as Camera is not working
        ///      
        ///   1.b) Camera was plugged in and FW hasn't detected it yet (Timeouted)      
        ///      1) Camera is not sending serial number regularly to FW
        ///      2) When Camera goes online it's serial number is still not reflected Setting query
        ///       
        /// 2) Camera was plugged in while service is runningTransactions, and then whole device was rebooted before FW detection
        ///      1) Camera is not sending serial number regularly to FW
        ///      2) When Camera and device goes online it's serial number is still not reflected Setting query
        ///         
        ///       
        ///  SettingName - device setting for which client should query - this is the setting that too old clients would query for
        ///  NewSettingName - device setting for which client should query - API Has changed, this is the setting the new clients would query for
        ///  CameraDefaultSettingName - device settings which is used when Camera is not detected  - this is the setting for which api client should query when setting was queried from a correct camera
        ///                             but camera was not detected for at least portion of time
        ///                             SettingName only exist when Camera is not detected by FW
        ///  CameraOriginalSettingName - original device setting name
        ///
        /// </summary>
        public override async Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
        {
            /* Set proper setting name depending on the camera detection state
             *    CameraDetected                       -> NewSettingName - Lens always renames it's settings to match camera
             *    CameraPluggedartialOrUnconfigured    -> NewSettingName - FW always renames settings to match camera
             *    CameraNotRecognized                  -> SettingName - FW and Lens don't rename settings when camera is not detected
             *    CameraNotConnected                   -> SettingName - FW and Lens don't rename settings when camera is not detected.
             */
            if (device.DeviceType != DeviceType.Camera)
            {
                // Non-camera devices always get the unrenamed SettingName, with no cache lookup
                // and no device query.
                return new Setting { Name = this.SettingName };
            }

            if (string.IsNullOrWhiteSpace(DependentSettingName) || string.IsNullOrWhiteSpace(RenamedSettingName) || string.IsNullOrWhiteSpace(DefaultCameraSettingName))
            {
                throw new InvalidOperationException("You have to provide settings name to proceed");
            }

            string changedSettingName;
            // The key is (deviceId, SettingName), so the name resolved on the first query is
            // reused for that device from then on. A camera that is detected later is not probed
            // again unless the entry is removed from the cache.
            if (DeviceIdSettingNamesMapsCache.TryGetValue((deviceId, this.SettingName), out var settingName))
            {
                changedSettingName = settingName;
            }
            else
            {
                // Two concurrent first queries can both probe the device. The later write wins,
                // and both results come from the same probe logic.
                changedSettingName = await GetChangedSettingNameAsync(device);
                DeviceIdSettingNamesMapsCache[(deviceId, this.SettingName)] = changedSettingName;
            }

            return new Setting { Name = changedSettingName };
        }

        /// <summary>
        /// <see cref="GetAsync(string, LensControlService.Devices.Device.IAttachedDevice)"/>
        /// </summary>
        private async Task<string> GetChangedSettingNameAsync(IAttachedDevice device)
        {
            if (device.DeviceType != DeviceType.Camera)
            {
                return this.SettingName;
            }

            // The probe's returned setting is ignored; only whether the read succeeds matters. Any
            // exception, including a timeout or a disconnect, is treated as the camera not being
            // detected.
            try
            {
                await DeviceOperations.GetSettingAsync(device.PrimaryConnectionBusDeviceId, DependentSettingName, CancellationToken.None);
            }
            catch (System.Exception)
            {
                return DefaultCameraSettingName;
            }
            return RenamedSettingName;
        }

        /// <summary>
        /// This cache is static and shared by every derived config and every device. Nothing in
        /// this class ever removes an entry.
        /// </summary>
        public static ConcurrentDictionary<(string, string), string> DeviceIdSettingNamesMapsCache { get; } =
            new ConcurrentDictionary<(string, string), string>();
    }
}
