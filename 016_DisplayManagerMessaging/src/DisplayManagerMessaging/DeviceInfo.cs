/*
 * Holds one display's identity, firmware version and state as the strings that the reply's device
 * list carries, each mapped from a snake_case key and left null when that key is absent.
 */
namespace DisplayManagerMessaging;

using System.Text.Json.Serialization;

/// <summary>
/// A display in the "list" of a <see cref="CwResponse"/>.
/// </summary>
public class DeviceInfo
{
    [JsonPropertyName("device_id")]
    public string? DeviceId { get; set; }
    [JsonPropertyName("firmware_version")]
    public string? FirmwareVersion { get; set; }
    [JsonPropertyName("manufacturer")]
    public string? Manufacturer { get; set; }
    [JsonPropertyName("product_id")]
    public string? ProductId { get; set; }
    [JsonPropertyName("product_name")]
    public string? ProductName { get; set; }
    [JsonPropertyName("serial_number")]
    public string? SerialNumber { get; set; }
    [JsonPropertyName("vendor_id")]
    public string? VendorId { get; set; }
    /// <summary>
    /// State is plain text rather than an enum, so any value the reply sends is kept as it is.
    /// </summary>
    [JsonPropertyName("state")]
    public string? State { get; set; }
}
