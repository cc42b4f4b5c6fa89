namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Link quality reports of a device, for the cloud.
/// </summary>
public record LinkQualityEventBatch
{
    public string LensDeviceId { get; init; } = "";
}
