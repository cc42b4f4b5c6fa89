namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// A network speed test result for the cloud.
/// </summary>
public record SpeedTestMessage : ILensMessage
{
    public string AppName { get; init; } = "";

    public SpeedTestPayload Payload { get; init; } = new();
}
