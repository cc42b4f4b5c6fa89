/*
 * Holds the firmware version text of each component of a device, with each property mapped to a
 * lowercase JSON key, so a key that is absent leaves that component null.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// The firmware versions of a device's components.
/// </summary>
public record ComponentVersions
{
    [JsonPropertyName("base")]
    public string? Base { get; init; }

    [JsonPropertyName("bluetooth")]
    public string? Bluetooth { get; init; }

    [JsonPropertyName("headset")]
    public string? Headset { get; init; }

    [JsonPropertyName("pic")]
    public string? Pic { get; init; }

    [JsonPropertyName("tuning")]
    public string? Tuning { get; init; }

    [JsonPropertyName("usb")]
    public string? Usb { get; init; }
}
