namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The outcome of a file upload.
/// </summary>
public record UploadFileData;
