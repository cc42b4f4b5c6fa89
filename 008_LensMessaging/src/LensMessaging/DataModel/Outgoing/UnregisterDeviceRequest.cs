namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// Asks the cloud to forget a device.
/// </summary>
public record UnregisterDeviceRequest : ILensMessage
{
    public string Name { get; init; } = "unregisterDevice";

    public string? FrameId { get; init; }

    public UnregisterDeviceRequest.PayloadSchema Payload { get; init; } = new();

    public record PayloadSchema
    {
        public string DeviceId { get; init; } = "";
    }
}
