namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Root GraphQL query class for getting public IP of this device.
/// </summary>
public sealed class RootGetMyIp
{
    /// <summary>
    /// This is null if the response has no such field, so check it before reading Ip.
    /// </summary>
    public GetMyIp GetMyIp { get; set; }
}
