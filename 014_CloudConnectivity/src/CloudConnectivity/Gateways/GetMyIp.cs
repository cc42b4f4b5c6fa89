namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// Service control GraphQL query class for getting public IP of this device, needed to formulate and send requests.
/// </summary>
public sealed class GetMyIp
{
    /// <summary>
    /// No initializer, so this stays null when the response omits it.
    /// </summary>
    public string Ip { get; set; }
}
