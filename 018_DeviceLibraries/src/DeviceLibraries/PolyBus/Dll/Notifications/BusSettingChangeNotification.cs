/*
 * Adds the changed setting to the event and device path; a missing key yields an empty
 * Notification whose Setting is null.
 */
using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.Notifications;

/// <summary>
/// A DEVICE_SETTING_CHANGED notification.
/// </summary>
public record BusSettingChangeNotification : BusNotification
{
    [JsonPropertyName("notification")] public Notification Notification { get; init; } = new();
}
