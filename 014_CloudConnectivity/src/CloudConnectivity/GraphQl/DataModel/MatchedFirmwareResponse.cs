using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.GraphQl.DataModel;

/// <summary>
/// The firmware version that the cloud matched to a device's component versions, with the product's releases.
/// </summary>
public record MatchedFirmwareResponse
{
    [JsonPropertyName("getSoftServeMatchedVersion")]
    public string MatchedVersion { get; init; } = "";

    public HardwareProduct? HardwareProduct { get; init; }
}
