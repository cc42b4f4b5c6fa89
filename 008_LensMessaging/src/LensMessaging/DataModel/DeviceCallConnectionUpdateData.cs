namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A device's call connection.
/// </summary>
public record DeviceCallConnectionUpdateData;
