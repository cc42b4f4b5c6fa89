namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The outcome of a log archive upload: the HTTP status and, on failure, what went wrong.
/// </summary>
public record UploadDiagnosticsData
{
    public int StatusCode { get; init; }

    public string? Data { get; init; }
}
