using LensControlService.DeviceLibraries;
using LensControlService.Devices.Device;
using Microsoft.Extensions.Logging;

namespace LensControlService.Devices.Settings;

/// <summary>
/// Handles the "WiFi" setting, which connects the device to a Wi-Fi network. The network's password is never
/// reported back by the device, so the written value is not verified by reading it back.
/// </summary>
internal sealed class WifiSettingConfig : SettingConfigBase
{
    private readonly IDeviceOperations deviceOperations;
    private readonly ILogger<WifiSettingConfig> logger;

    public WifiSettingConfig(ILoggerFactory loggerFactory, string settingName, IDeviceOperations deviceOperations) : base(settingName)
    {
        this.deviceOperations = deviceOperations;
        this.logger = loggerFactory.CreateLogger<WifiSettingConfig>();
    }

    public override async Task<bool?> SetAsync(DeviceSettingRequestData data, IAttachedDevice device, CancellationToken cancellationToken)
    {
        this.logger.LogInformation("Setting the Wi-Fi network of device {DeviceId}", device.DeviceId);
        await this.deviceOperations.SetSettingAsync(data with { SkipVerification = true }, cancellationToken);
        return true;
    }
}
