using System.Text.Json.Nodes;
using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// A DEVICE_SYSTEM_EVENT notification: an event of a device's own system, such as a peripheral's status change,
/// with its data as the device sent it.
/// </summary>
public record DeviceSystemEventNotification : BusNotification
{
    [JsonPropertyName("notification")]
    public SystemEventNotification? Notification { get; init; }

    public record SystemEventNotification
    {
        [JsonPropertyName("type")]
        public string Type { get; init; } = "";

        [JsonPropertyName("event")]
        public SystemEvent? Event { get; init; }
    }

    public record SystemEvent
    {
        [JsonPropertyName("event_data")]
        public JsonNode? EventData { get; init; }
    }
}
