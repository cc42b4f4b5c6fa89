namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A call's detail record, for the cloud.
/// </summary>
public record CallCdrInfoProcessed
{
    public string LensDeviceId { get; init; } = "";
}
