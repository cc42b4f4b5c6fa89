namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// What the application tells the cloud when it connects.
/// </summary>
public record InitData;
