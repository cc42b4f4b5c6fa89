namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Acoustic aggregates of a device, for the cloud.
/// </summary>
public record TwaEventBatch
{
    public string LensDeviceId { get; init; } = "";
}
