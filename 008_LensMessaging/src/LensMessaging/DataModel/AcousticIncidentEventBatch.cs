namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// Acoustic incidents of a device, for the cloud.
/// </summary>
public record AcousticIncidentEventBatch
{
    public string LensDeviceId { get; init; } = "";
}
