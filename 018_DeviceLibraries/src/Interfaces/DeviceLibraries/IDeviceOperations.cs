/*
 * Addresses every request by the device's bus path. Settings are read one at a time or as a list
 * and are written through a DeviceSettingRequestData, while firmware and lifecycle actions are
 * separate calls.
 */
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// Requests to one device of the device library, addressed by its bus path.
/// </summary>
public interface IDeviceOperations
{
    /// <summary>
    /// The dock monitor passes PrimaryConnectionBusDeviceId as the path and reads ValueString,
    /// ValueLong or ValueInt from the returned Setting.
    /// </summary>
    Task<Setting> GetSettingAsync(string path, string name, CancellationToken cancellationToken = default);
    Task<List<Setting>> GetSettingsAsync(string path, bool includeCurrentValues, CancellationToken cancellationToken = default);
    /// <summary>
    /// The path travels inside data rather than as a separate argument.
    /// </summary>
    Task SetSettingAsync(DeviceSettingRequestData data, CancellationToken cancellationToken = default);
    Task<string> GetPropertyAsync(string path, DeviceProperty property, CancellationToken cancellationToken = default);
    Task<string> CheckFirmwareUpdateAsync(string path, CancellationToken cancellationToken = default);
    Task<bool> SendFirmwareUpdateRequestAsync(string path, CancellationToken cancellationToken = default);
    Task SendCallControlRequestSetPrimaryDeviceAsync(string path, CancellationToken cancellationToken = default);
    /// <summary>
    /// Reboot, Reset, PrepareForDfu and ReleaseFromDfu are synchronous and take no cancellation
    /// token.
    /// </summary>
    void Reboot(string path);
    void Reset(string path);
    void PrepareForDfu(string path);
    void ReleaseFromDfu(string path);
}
