using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// A call-control request that sends acoustic-exposure (AERS) settings to a device.
/// </summary>
public sealed record BusCallControlAERSEventSetting : BusRequestEnvelope
{
    [JsonPropertyName("params")] public BusAERSEventSetting AERSSetting { get; init; } = new();
}
