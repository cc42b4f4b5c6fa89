/*
 * Abstracts storage of device records and per-device settings: loading the historical device list,
 * saving all devices or one device by id, reading and writing named string settings, and deleting
 * a device's file. Every operation is asynchronous and cancellable.
 */
using LensControlService.Utilities;

using System.Collections.Immutable;

namespace LensControlService.Devices;

public interface IDevicesDatabase
{
    Task<List<DeviceData>?> LoadHistoricalDevicesAsync(CancellationToken cancellationToken);
    Task SaveDevicesToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, CancellationToken cancellationToken);
    Task SaveDeviceToDatabaseAsync(IImmutableList<DeviceData> deviceProperties, string deviceId, CancellationToken cancellationToken);
    Task SaveSettingAsync(string deviceId, string settingName, string settingValue, CancellationToken cancellationToken);
    Task<string?> LoadSettingAsync(string deviceId, string settingName, CancellationToken cancellationToken);
    Task DeleteDeviceFileAsync(string deviceId, CancellationToken cancellationToken);
}
