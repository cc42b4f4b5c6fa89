namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// The answer to the cloud's request for the log archive.
/// </summary>
public record UploadDiagnosticsResponseMessage : ILensMessage
{
    public string Name { get; init; } = "uploadDiagnosticsResponse";

    public string? FrameId { get; init; }

    public UploadDiagnosticsData Payload { get; init; } = new();
}
