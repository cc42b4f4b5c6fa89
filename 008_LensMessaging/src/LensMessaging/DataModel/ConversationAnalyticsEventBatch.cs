namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Conversation analytics of a device, for the cloud.
/// </summary>
public record ConversationAnalyticsEventBatch
{
    public string LensDeviceId { get; init; } = "";
}
