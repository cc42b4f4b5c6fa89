namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// The answer to the cloud's request for a file.
/// </summary>
public record UploadFileResponseMessage : ILensMessage
{
    public string Name { get; init; } = "uploadFileResponse";

    public string? FrameId { get; init; }

    public UploadFileData Payload { get; init; } = new();
}
