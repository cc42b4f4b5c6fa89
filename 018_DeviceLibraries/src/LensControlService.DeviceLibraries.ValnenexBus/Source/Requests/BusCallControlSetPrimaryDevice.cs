using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// A call-control request that makes a device the primary one.
/// </summary>
public sealed record BusCallControlSetPrimaryDevice : BusRequestEnvelope
{
    [JsonPropertyName("params")] public BusSetPrimaryDevice Payload { get; init; } = new();
}
