using System.Text.Json.Serialization;

namespace LensControlService.DeviceLibraries.ValnenexBus;

/// <summary>
/// The parameters of a settings list request.
/// </summary>
public sealed record BusRequestParams
{
    [JsonPropertyName("get_values")] public bool GetValues { get; init; }
}
