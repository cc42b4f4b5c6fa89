namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// The answer to the cloud's request for a camera snapshot.
/// </summary>
public record UploadSnapshotResponseMessage : ILensMessage
{
    public string Name { get; init; } = "uploadSnapshotResponse";

    public string? FrameId { get; init; }

    public UploadSnapshotData Payload { get; init; } = new();
}
