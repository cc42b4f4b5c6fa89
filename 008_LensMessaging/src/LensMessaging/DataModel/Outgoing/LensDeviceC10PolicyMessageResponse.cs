using System.Text.Json;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Outgoing;

/// <summary>
/// Acknowledges a device policy from the cloud.
/// </summary>
public record LensDeviceC10PolicyMessageResponse : ILensMessage
{
    public string Name { get; init; } = "devicePolicyResponse";

    public string? FrameId { get; init; }

    public JsonElement Payload { get; init; }
}
