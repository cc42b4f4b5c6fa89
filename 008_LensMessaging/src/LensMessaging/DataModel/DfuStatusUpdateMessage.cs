namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A device's firmware update outcome.
/// </summary>
public record DfuStatusUpdateMessage;
