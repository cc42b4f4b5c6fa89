namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The device that the application uses for calls.
/// </summary>
public record PrimaryDeviceInfoData;
