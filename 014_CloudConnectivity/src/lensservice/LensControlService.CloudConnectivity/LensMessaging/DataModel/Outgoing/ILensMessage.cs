namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// A message that the service sends to the cloud.
/// </summary>
public interface ILensMessage;
