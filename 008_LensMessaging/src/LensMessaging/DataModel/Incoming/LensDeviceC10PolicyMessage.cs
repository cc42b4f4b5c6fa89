using System.Text.Json;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel.Incoming;

/// <summary>
/// A device settings policy from the cloud: the policy document (devices, settings, locked settings) as its payload.
/// </summary>
public record LensDeviceC10PolicyMessage : IncomingLensMessage
{
    public string? FrameId { get; init; }

    public JsonElement Payload { get; init; }
}
