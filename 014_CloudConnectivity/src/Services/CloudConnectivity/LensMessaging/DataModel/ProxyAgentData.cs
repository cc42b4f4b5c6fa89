namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The base of the data that the service reports to the cloud as the proxy agent of the devices attached to it.
/// </summary>
public record ProxyAgentData;
