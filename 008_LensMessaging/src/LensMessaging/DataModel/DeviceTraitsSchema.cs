/*
 * Maps device traits to snake_case JSON properties; only camera snapshot support carries a
 * SettingName attribute.
 */
using System.Text.Json.Serialization;

namespace LensControlService.CloudConnectivity.LensMessaging.DataModel;

/// <summary>
/// What a device can do or is.
/// </summary>
public record DeviceTraitsSchema
{
    [JsonPropertyName("supports_camera_snapshot")]
    [SettingName(Name = "Camera Snapshot")]
    public BaseBoolProperty? SupportsCameraSnapshot { get; init; }

    /// <summary>
    /// Ear cup mode and the SKU query have no SettingName.
    /// </summary>
    [JsonPropertyName("ear_cup_mode")]
    public BaseStringProperty? EarCupMode { get; init; }

    [JsonPropertyName("query_sku")]
    public BaseStringProperty? QuerySku { get; init; }
}
