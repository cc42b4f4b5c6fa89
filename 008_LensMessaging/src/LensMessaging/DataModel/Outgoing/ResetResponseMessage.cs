namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// The answer to the cloud's reset request.
/// </summary>
public record ResetResponseMessage : ILensMessage
{
    public string Name { get; init; } = "resetResponse";

    public string? FrameId { get; init; }

    public ResetResponsePayload Payload { get; init; } = new();
}
