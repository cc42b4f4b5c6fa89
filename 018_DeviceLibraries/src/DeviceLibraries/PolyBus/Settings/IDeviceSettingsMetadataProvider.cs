using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.PolyBus.Settings;

/// <summary>
/// Reads a device's settings list from the device, with or without the current values.
/// </summary>
public interface IDeviceSettingsMetadataProvider
{
    Task<List<Setting>> LoadSettingsFromDeviceAsync(string deviceId, bool includeValues, CancellationToken cancellationToken);
}
