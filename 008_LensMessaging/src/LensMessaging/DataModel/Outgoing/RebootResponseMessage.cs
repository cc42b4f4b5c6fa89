namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// The answer to the cloud's reboot request.
/// </summary>
public record RebootResponseMessage : ILensMessage
{
    public string Name { get; init; } = "rebootResponse";

    public string? FrameId { get; init; }

    public RebootResponsePayload Payload { get; init; } = new();
}
