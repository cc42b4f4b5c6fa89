namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A message from the cloud, named by the kind of request it carries.
/// </summary>
public record IncomingLensMessage
{
    public string Name { get; init; } = "";
}
