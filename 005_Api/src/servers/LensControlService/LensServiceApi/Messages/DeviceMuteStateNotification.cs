using LensControlService.JsonMessageClient;

namespace LensControlService.LensServiceApi.Messages;

/// <summary>
/// A device's mute state as the call-control client sees it.
/// </summary>
public record DeviceMuteStateNotification : JsonMessage
{
    public string DeviceId { get; init; } = "";
    public DeviceMuteStateNotificationPayload Notification { get; init; } = new();
}
