using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// Reads a setting back after it was set, until the device shows the requested value.
/// </summary>
public interface ISettingVerifier
{
    Task<Setting?> VerifySettingHasBeenSetAsync(Func<CancellationToken, Task<Setting>> getCurrentSettingAsync, DeviceSettingRequestData settingRequestData, CancellationToken cancellationToken);
}
