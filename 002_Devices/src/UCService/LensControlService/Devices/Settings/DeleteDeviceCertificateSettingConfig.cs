/*
 * Deletes one kind of certificate on a device through a setting. The requested certificate type
 * name is parsed into CertType, mapped to the device's own identifier, and written to the CA
 * Delete CA Type setting. Reads return a setting carrying only the name.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.DeviceLibraries;
using LensControlService.LensServiceApi.Messages;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings
{
    internal sealed class DeleteDeviceCertificateSettingConfig : SettingConfigBase
    {
        private const string DeleteProvisionClientSetting = "provisionClient";
        private const string DeleteProvisionServerCASetting = "provisionServerCa";
        private const string DeleteWifiCaCertSetting = "wifiCaCert";
        private const string DeleteWifiClientCertSetting = "wifiClientCert";

        private readonly IDeviceOperations deviceOperations;
        internal DeleteDeviceCertificateSettingConfig(string settingName, IDeviceOperations deviceOperations) : base(settingName)
        {
            this.deviceOperations = deviceOperations;
        }

        public override Task<Setting?> GetAsync(string deviceId, IAttachedDevice device)
            => Task.FromResult<Setting?>(new Setting { Name = this.SettingName });

        public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
        {
            if (data.SettingValue is null)
            {
                throw new ArgumentException($"Setting value cannot be empty", nameof(data));
            }

            // Enum.TryParse here is case-sensitive and also accepts numeric strings, so a number
            // outside the four mapped members passes parsing and is then rejected by the switch's
            // default arm.
            var isCertTypeParsed = Enum.TryParse(data.SettingValue.ToString(), out CertType certType);
            if (!isCertTypeParsed)
            {
                throw new ArgumentException($"Cannot parse certificate type {data.SettingValue}");
            }

            // WifiServerCa maps to the wifiCaCert identifier; any CertType member not listed
            // throws.
            var deleteCertSetting = certType switch
            {
                CertType.ProvisionClient => DeleteProvisionClientSetting,
                CertType.ProvisionServerCa => DeleteProvisionServerCASetting,
                CertType.WifiServerCa => DeleteWifiCaCertSetting,
                CertType.WifiClientCert => DeleteWifiClientCertSetting,
                _ => throw new ArgumentException($"Unknown type of certificate")
            };

            await deviceOperations.SetSettingAsync(new DeviceSettingRequestData
            {
                DeviceType = device.DeviceType,
                Path = device.PrimaryConnectionBusDeviceId,
                SettingName = "CA Delete CA Type",
                SettingValue = deleteCertSetting
            }, cancellationToken);

            // Returns true once the write completes; failures from the device call propagate as
            // exceptions.
            return true;
        }
    }
}
