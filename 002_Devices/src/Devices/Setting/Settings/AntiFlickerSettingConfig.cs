/*
 * Keeps the device's anti-flicker setting in line with a value stored in the devices database.
 * SetAsync writes the value to the device and then records it in the database. When the list is
 * built, UpdateSettingListAsync compares the device value with the stored one and pushes the
 * stored value back to the device if they differ. Both methods use the literal name "Anti-flicker
 * (50Hz / 60Hz) solution", while the list lookup uses SettingName.
 */
using Microsoft.Extensions.Logging;
using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.Devices.Settings;

internal sealed class AntiFlickerSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<AntiFlickerSettingConfig> logger;
    private readonly IDevicesDatabase devicesDatabase;

    public AntiFlickerSettingConfig(string settingName, IDeviceOperations deviceOperations, IDevicesDatabase devicesDatabase, ILoggerFactory loggerFactory) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.logger = loggerFactory.CreateLogger<AntiFlickerSettingConfig>();
        this.devicesDatabase = devicesDatabase;
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        try
        {
            logger.LogDebug("Set AntiFlicker setting for device {DeviceId} to value {Value}", device.DeviceId, data.SettingValue);
            // The device write comes first, so if it throws nothing is saved. A null value is
            // stored as an empty string, and any exception is logged and reported as false.
            await deviceOperations.SetSettingAsync(data, cancellationToken);
            await devicesDatabase.SaveSettingAsync(device.DeviceId, "Anti-flicker (50Hz / 60Hz) solution", data.SettingValue?.ToString() ?? string.Empty, cancellationToken);

            return true;
        }
        catch (Exception e)
        {
            logger.LogError(e, "Failed to set AntiFlicker setting for device, Message: '{ExMessage}", e.Message);
            return false;
        }
    }

    public override async Task UpdateSettingListAsync(string deviceId, IAttachedDevice device, List<Setting> existingSettings, bool includesCurrentValues)
    {
        var originalSetting = existingSettings.FirstOrDefault(s => s.Name == SettingName);
        
        if (originalSetting != null && originalSetting.Value != null)
        {
            logger.LogDebug("Updating setting list for device {DeviceId} with AntiFlicker setting", device.DeviceId);

            try
            {
                string? databaseSetting = await devicesDatabase.LoadSettingAsync(device.DeviceId, "Anti-flicker (50Hz / 60Hz) solution", CancellationToken.None);
                logger.LogDebug("Retrieved AntiFlicker setting from database for device {DeviceId}: {DatabaseSetting}", device.DeviceId, databaseSetting);

                // A null database value means nothing was stored, so the device value stands. The
                // comparison is ordinal string equality against the text of the device value.
                if (databaseSetting != null && originalSetting.Value != null && databaseSetting != originalSetting.Value.ToString())
                {
                    logger.LogDebug("Database value for AntiFlicker setting {DatabaseValue} is different than device value {DeviceValue}, updating device with database value.", databaseSetting, originalSetting.Value.ToString());

                    var data = new DeviceSettingRequestData()
                    {
                        DeviceType = device.DeviceType,
                        SettingName = "Anti-flicker (50Hz / 60Hz) solution",
                        SettingValue = databaseSetting,
                        Path = device.PrimaryConnectionBusDeviceId
                    };

                    // Value and ValueEnum both take the stored string. The list entry is replaced
                    // only after the device write returns, so if that write throws, the list keeps
                    // the device's original setting.
                    var modifiedSetting = originalSetting with { ValueEnum = databaseSetting, Value = databaseSetting };
                    await deviceOperations.SetSettingAsync(data, CancellationToken.None);
                    existingSettings.Remove(originalSetting);
                    existingSettings.Add(modifiedSetting);
                }
            }
            catch (Exception e)
            {
                // Errors are logged and not rethrown, so the method returns normally.
                logger.LogError(e, "An error occurred while updating the AntiFlicker setting for device {DeviceId}", deviceId);
            }
        }
        else
        {
            logger.LogDebug("AntiFlicker setting not found in the existing settings list for device {DeviceId}", deviceId);
        }
    }
}
