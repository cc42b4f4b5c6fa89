using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// What the cloud keeps of a device beyond its common entity data: builds, serial numbers, component versions.
/// </summary>
public record DeviceSpecificInfo
{
    [JsonPropertyName("build_code")]
    public string? BuildCode { get; init; }

    [JsonPropertyName("component_versions")]
    public ComponentVersions? ComponentVersions { get; init; }

    [JsonPropertyName("genes_serial_number")]
    public string? GenesSerialNumber { get; init; }

    [JsonPropertyName("headset_type")]
    public string? HeadsetType { get; init; }

    [JsonPropertyName("model_id")]
    public string? ModelId { get; init; }

    [JsonPropertyName("tattoo_serial_number")]
    public string? TattooSerialNumber { get; init; }

    [JsonPropertyName("type")]
    public string? Type { get; init; }

    [JsonPropertyName("version_hash")]
    public string? VersionHash { get; init; }

    [JsonPropertyName("mac_address")]
    public string? MacAddress { get; init; }

    [JsonPropertyName("color")]
    public string? Color { get; init; }

    [JsonPropertyName("form_factor")]
    public string? FormFactor { get; init; }
}
