namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A call connection, for the cloud.
/// </summary>
public record CallConnectionProcessed
{
    public string LensDeviceId { get; init; } = "";
}
