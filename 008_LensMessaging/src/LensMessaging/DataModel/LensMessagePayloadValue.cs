namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The type of a device event (e.g. "DeviceInfo.deviceInfoState") and its data.
/// </summary>
public record LensMessagePayloadValue
{
    public string EventType { get; init; } = "";

    public object? EventData { get; init; }
}
