using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// The device of a <see cref="BusCallControlSetPrimaryDevice"/> request.
/// </summary>
public sealed record BusSetPrimaryDevice
{
    [JsonPropertyName("device_id")] public string DeviceId { get; init; } = "";
}
