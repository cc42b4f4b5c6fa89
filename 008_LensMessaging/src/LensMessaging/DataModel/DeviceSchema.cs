using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// What identifies a device: software version, serial number, product id and traits.
/// </summary>
public record DeviceSchema
{
    [JsonPropertyName("software_version")]
    public BaseStringProperty? SoftwareVersion { get; set; }

    [JsonPropertyName("serial_number")]
    public BaseStringProperty? SerialNumber { get; set; }

    [JsonPropertyName("pid")]
    public BaseIntProperty? Pid { get; set; }

    [JsonPropertyName("traits")]
    public DeviceTraitsSchema? Traits { get; set; }
}
