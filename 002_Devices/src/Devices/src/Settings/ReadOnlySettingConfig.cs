using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Represents a read-only setting that always returns a static value and cannot be set.
/// The setting is populated in the settings list using a <see cref="Func{TResult}"/> that takes a <see cref="IAttachedDevice"/>
/// e.g. <code>DeviceSettings.Add(new ReadOnlySettingConfig("Device Id", d => d.DeviceId))</code>.
/// </summary>
/// <remarks>
/// When the setting is listed, the static function value is returned, whilst setting attempts are not allowed.
/// </remarks>
internal sealed class ReadOnlySettingConfig : SettingConfigBase
{
    /// <summary>
    /// The getter runs on every get and list update; its result is never cached and may be null.
    /// </summary>
    private readonly Func<IAttachedDevice, string?> valueGetter;

    /// <summary>
    /// Initializes a new instance of the <see cref="ReadOnlySettingConfig"/> class.
    /// </summary>
    /// <param name="settingName">The name of the setting.</param>
    /// <param name="valueGetter">A <see cref="Func{TResult}"/> that takes an <see cref="IAttachedDevice"/> and returns the setting value for that device.</param>
    public ReadOnlySettingConfig(string settingName, Func<IAttachedDevice, string?> valueGetter) : base(settingName)
    {
        this.valueGetter = valueGetter;
    }

    /// <summary>
    /// Retrieves the settings for the devices.
    /// </summary>
    /// <param name="deviceId">The id of the device to get the setting for.</param>
    /// <param name="device">The attached device that belongs to the UeC device.</param>
    /// <returns>An <see cref="Task{TResult}"/> that resolves to a <see cref="Setting"/>.</returns>
    public override async Task<Setting> GetAsync(string deviceId, IAttachedDevice device)
    {
        // No device read happens here, and Meta is left at whatever a new Setting defaults to.
        string? value = valueGetter(device);

        return new Setting
        {
            Name = this.SettingName,
            Value = value,
            ValueString = value,
        };
    }

    /// <summary>
    /// Adds the read-only setting to the provided list of settings.
    /// Note that <paramref name="includesCurrentValues"/> is ignored since this setting value is not obtained from the device
    /// and is calculated upon listing the settings.
    /// </summary>
    /// <param name="deviceId">The ID of the device to update the setting for.</param>
    /// <param name="device">The attached device containing the setting.</param>
    /// <param name="existingSettings">The list of existing settings to update.</param>
    /// <param name="includesCurrentValues">Whether the given list of settings already has current values in it or not. This is <c>unused</c> in this implementation.</param>
    public override void UpdateSettingList(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        string? value = valueGetter(device);
        // The entry is appended without checking for an existing one with the same name, so each
        // call adds another entry.
        existingSettings.Add(new Setting
        {
            Name = this.SettingName,
            Value = value,
            ValueString = value,
        });
    }
}
