/*
 * Maps one device entry of the PolyBus library's JSON onto a record by snake_case keys, and serves
 * as the Data of a BusDeviceNotification. Optional text stays null when its key is missing, the
 * vendor and product ids fall back to empty strings, and the enum properties keep their default
 * value unless the JSON sets them.
 */
using System.Text.Json.Serialization;
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries.PolyBus.Dll.DataModel;

/// <summary>
/// A device as the PolyBus library describes it in its device list and notifications.
/// </summary>
public record BusDeviceData
{
    [JsonPropertyName("device_name")] public string? DeviceName { get; init; }
    /// <summary>
    /// The vendor and product ids stay text here, as the library sends them.
    /// </summary>
    [JsonPropertyName("device_vendor_id")] public string DeviceVendorId { get; init; } = "";
    [JsonPropertyName("device_product_id")] public string DeviceProductId { get; init; } = "";
    /// <summary>
    /// Defaults to a new instance, so a device without this key still reads as an empty headset
    /// product id with language change allowed.
    /// </summary>
    [JsonPropertyName("additional_headset_state")] public AdditionalHeadsetState AdditionalHeadsetState { get; init; } = new();
    [JsonPropertyName("device_state")] public DeviceState DeviceState { get; init; }
    [JsonPropertyName("enumerator")] public DeviceConnection Enumerator { get; init; }
    [JsonPropertyName("device_lib")] public string? DeviceLib { get; init; }
    [JsonPropertyName("interface")] public string? Interface { get; init; }
    [JsonPropertyName("dfu_protocol")] public DeviceDfuProtocol DfuProtocol { get; init; }
    [JsonPropertyName("serial_number")] public string? SerialNumber { get; init; }
    [JsonPropertyName("device_address")] public string? DeviceAddress { get; init; }
    [JsonPropertyName("device_type")] public DeviceType DeviceType { get; init; }
    [JsonPropertyName("is_able_to_be_primary_for_call_control")] public bool IsAbleToBePrimaryForCallControl { get; init; }
    [JsonPropertyName("has_charge_case")] public bool HasChargeCase { get; init; }
    [JsonPropertyName("recovery_archive_path")] public string? RecoveryArchivePath { get; init; }
    /// <summary>
    /// Null when the key is absent, so callers must check before reading the earbud states.
    /// </summary>
    [JsonPropertyName("multi_component_state")] public BusMultiComponentState? MultiComponentState { get; init; }
    /// <summary>
    /// Unknown rather than the enum's plain default when the key is missing.
    /// </summary>
    [JsonPropertyName("device_encryption")] public DeviceEncryption DeviceEncryption { get; init; } = DeviceEncryption.Unknown;
}
