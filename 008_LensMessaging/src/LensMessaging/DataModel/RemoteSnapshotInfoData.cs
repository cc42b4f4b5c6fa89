namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// A remote camera snapshot, for the cloud.
/// </summary>
public record RemoteSnapshotInfoData;
