using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// What every notification of the device library carries: the event's name and the bus path of its device.
/// </summary>
public record BusNotification
{
    [JsonPropertyName("event")]
    public string Event { get; init; } = "";

    [JsonPropertyName("device_id")]
    public string DeviceId { get; init; } = "";
}
