using LensControlService.ValnenexDeviceApi;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// The mute setting of a device mute state notification and the kind of notification.
/// </summary>
public record DeviceMuteStateNotificationPayload
{
    public Setting Setting { get; init; } = new();
    public string Type { get; init; } = "";
}
