namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The outcome of a camera snapshot upload.
/// </summary>
public record UploadSnapshotData;
