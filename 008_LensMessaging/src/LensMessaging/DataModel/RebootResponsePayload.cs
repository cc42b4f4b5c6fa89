namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The answer to a reboot request.
/// </summary>
public record RebootResponsePayload;
