namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The answer to a reset request.
/// </summary>
public record ResetResponsePayload;
