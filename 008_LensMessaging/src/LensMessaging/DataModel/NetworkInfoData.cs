namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The host's network interfaces.
/// </summary>
public record NetworkInfoData;
