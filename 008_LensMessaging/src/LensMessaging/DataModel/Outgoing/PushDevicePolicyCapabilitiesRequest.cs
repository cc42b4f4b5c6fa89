namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// Asks the cloud to push the policy capabilities of a device's product.
/// </summary>
public record PushDevicePolicyCapabilitiesRequest : ILensMessage
{
    public string Name { get; init; } = "pushDevicePolicyCapabilities";

    public string? FrameId { get; init; }

    public PushDevicePolicyCapabilitiesRequest.PayloadSchema Payload { get; init; } = new();

    public record PayloadSchema
    {
        public string DeviceId { get; init; } = "";

        public string ProductId { get; init; } = "";
    }
}
