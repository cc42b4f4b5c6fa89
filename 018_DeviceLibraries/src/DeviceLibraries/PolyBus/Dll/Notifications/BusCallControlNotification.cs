using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// A CALL_CONTROL_EVENT notification: which call-control event, with its parameters as a JSON text.
/// </summary>
public record BusCallControlNotification : BusNotification
{
    [JsonPropertyName("method")] public BusCallControlCommands Method { get; init; }
    [JsonPropertyName("notification")] public string Notification { get; init; } = "";
}
