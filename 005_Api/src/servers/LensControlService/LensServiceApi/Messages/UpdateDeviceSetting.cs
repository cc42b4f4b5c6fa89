using LensControlService.JsonMessageClient;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// Asks to write a device setting; the result comes as DeviceSettingUpdated.
/// </summary>
public record UpdateDeviceSetting : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public string Name { get; init; } = "";
    public object? Value { get; init; }
    public List<BusListSettingsValueCompound>? ValueCompound { get; init; }
    public bool AutoMode { get; init; }
}
