namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A message that the service sends to the cloud.
/// </summary>
public interface ILensMessage;
