using System.Text.Json.Serialization;
using LensControlService.ValnenexDeviceApi;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// The setting that a DEVICE_SETTING_CHANGED notification carries.
/// </summary>
public record Notification
{
    [JsonPropertyName("setting")] public Setting? Setting { get; init; }
}
