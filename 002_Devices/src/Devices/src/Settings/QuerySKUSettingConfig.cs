using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Devices.Settings;

/// <summary>
/// This disables wireless-related settings, but only on EagleEye4 devices whose Query SKU reports
/// TAA.
/// </summary>
internal sealed class QuerySKUSettingConfig : SettingConfigBase
{
    /// <summary>
    /// List of setting names to disable for TAA SKU devices
    /// </summary>
    internal static readonly List<string> SettingsToDisable =
    [
        "WLAN Enable",
        "WLAN STA MAC",
        "WLAN AP MAC",
        "WLAN STA IP",
        "WLAN Mode",
        "Dock SSID",
        "Router SSID",
        "WiFi",
        "WiFi Available SSID Info",
        "WiFi Status",
        "WiFi Clear",
        "WiFi Router Connect",
        "WiFi Client Cert Value",
        "Bluetooth Enable",
        "Bluetooth Autopair Enable",
        "Bluetooth BLE Enable",
        "InstaDock Clear",
        "InstaDock Enable",
        "InstaDock Distance",
        "NIC Enable"
    ];

    public QuerySKUSettingConfig(string settingName) : base(settingName)
    {
    }

    public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        if (device.DeviceType != DeviceType.EagleEye4)
        {
            return;
        }

        // If the list already holds current values, the entry is reused. Otherwise the setting is
        // read from the device. A missing list entry gives null, which is treated as non-TAA.
        Setting? querySKU = includesCurrentValues
        ? existingSettings.FirstOrDefault(s => s.Name == SettingName)
        : await device.GetSettingAsync(SettingName, default);

        // The comparison is case-insensitive against the enum name, so "TAA" and "taa" both match.
        if (!string.Equals(querySKU?.ValueEnum, nameof(SkuType.Taa), StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        await ChangeChildSettingsEnablementAsync(MapQuerySkuToWirelessEnablementSetting(querySKU!), device, SettingsToDisable);
    }

    /// <summary>
    /// Maps the raw Query SKU setting value to the wireless enable setting value.
    /// The resulting value is the raw value reported by the device inverted (TAA -> <c>false</c>, anything else -> <c>true</c>).
    /// </summary>
    /// <param name="querySku">The Query SKU setting reported by the device.</param>
    /// <returns>The setting to pass to <see cref="SettingConfigBase.ChangeChildSettingsEnablementAsync"/> to update child enablement.</returns>
    internal static Setting MapQuerySkuToWirelessEnablementSetting(Setting querySku)
    {
        // The value is inverted. For example, ValueEnum "TAA" gives Value "False" and ValueBool
        // false, while "NonTaa" gives "True" and true.
        bool enabledValue = !string.Equals(querySku.ValueEnum, nameof(SkuType.Taa), StringComparison.OrdinalIgnoreCase);

        return new Setting
        {
            Name = querySku.Name,
            Value = enabledValue.ToString(),
            ValueBool = enabledValue,
            Meta = querySku.Meta
        };
    }

    /// <summary>
    /// If current SKU is a TAA SKU.
    /// </summary>
    /// <param name="device">The device to check the setting for.</param>
    /// <returns>The setting to change based on this new device's state.</returns>
    internal static async Task<bool> IsTaaAsync(IAttachedDevice device)
    {
        // This uses a fixed setting name rather than SettingName, so it works without a config
        // instance.
        Setting querySku = await device.GetSettingAsync("Query SKU", default);

        return string.Equals(querySku?.ValueEnum, nameof(SkuType.Taa), StringComparison.OrdinalIgnoreCase);
    }

    internal enum SkuType
    {
        NonTaa,
        Taa
    }
}
