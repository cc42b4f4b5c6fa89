using System.Text.Json.Serialization;
using LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// A DEVICE_ATTACHED, DEVICE_DETACHED or DEVICE_UPDATED notification; without its event it is also an entry of the
/// library's device list.
/// </summary>
public record BusDeviceNotification : BusNotification
{
    [JsonPropertyName("device_handle")] public int DeviceHandle { get; init; }
    [JsonPropertyName("parent_device_id")] public string ParentDeviceId { get; init; } = "";
    [JsonPropertyName("handled_by")] public string? HandledBy { get; init; }
    [JsonPropertyName("data")] public BusDeviceData Data { get; init; } = new();
}
