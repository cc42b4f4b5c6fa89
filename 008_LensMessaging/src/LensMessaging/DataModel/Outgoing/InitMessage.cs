namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// What the application tells the cloud when it connects.
/// </summary>
public record InitMessage : ILensMessage
{
    public string Name { get; init; } = "init";

    public string? FrameId { get; init; }

    public InitData Payload { get; init; } = new();
}
