/*
 * A record of one device's identity, hardware, firmware, connection and catalogue data. Every
 * string starts empty and every nested object or list starts as a fresh or empty instance, so only
 * the nullable-typed properties need null checks. Changed copies come from with-expressions,
 * because all properties except LensProductId are init-only.
 */
using System;
using System.Collections.Immutable;
using LensControlService.Utilities.Device;

namespace LensControlService.Utilities;

/// <summary>
/// Everything the service knows of one device, attached or seen before: what the device library reports, what the
/// product catalogue adds and what the service derives. Published on the bus, sent to clients and kept in the devices database.
/// </summary>
public record DeviceData
{
    /// <summary>
    /// Record equality compares every property, so two snapshots of the same device are unequal if
    /// any field differs, LastAttachedUtc included.
    /// </summary>
    public string DeviceId { get; init; } = "";
    public string ParentDeviceId { get; init; } = "";
    public string Pid { get; init; } = "";
    public string Vid { get; init; } = "";
    public string PrimaryConnectionBusDeviceId { get; init; } = "";
    public string UsbConnectionBusDeviceId { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string OriginalProductName { get; init; } = "";
    public string ManufacturerName { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string TattooSerialNumber { get; init; } = "";
    public string DisplaySerialNumber { get; init; } = "";
    public string BuildCode { get; init; } = "";
    /// <summary>
    /// Starts as an instance with only empty strings, for which FirmwareComponentsVersions.IsEmpty
    /// returns true until real versions are assigned.
    /// </summary>
    public FirmwareComponentsVersions FirmwareComponents { get; init; } = new();
    public string FirmwareVersion { get; init; } = "";
    public bool Attached { get; init; }
    public bool DfuMode { get; init; }
    public string BladerunnerDfuProtocolType { get; init; } = "";
    /// <summary>
    /// Left unset, this is default(DateTime), the minimum DateTime value, not an actual attach
    /// time.
    /// </summary>
    public DateTime LastAttachedUtc { get; init; }
    public DeviceState State { get; init; }
    public MultiComponentState? MultiComponentState { get; init; }
    /// <summary>
    /// The only property with a public setter, so code can change it on an existing instance
    /// without making a copy.
    /// </summary>
    public string LensProductId { get; set; } = "";
    public DeviceDfuProtocol DfuProtocol { get; init; }
    public string Address { get; init; } = "";
    public string DeviceConnectionTypeToHostPc { get; init; } = "";
    public string MacAddress { get; init; } = "";
    public string SystemName { get; init; } = "";
    public string LensDeviceId { get; init; } = "";
    /// <summary>
    /// Nullable, so null is a third state distinct from false.
    /// </summary>
    public bool? TaaCompliant { get; init; }
    /// <summary>
    /// Set explicitly to Unknown, as DeviceEncryption is below, instead of relying on the enum's
    /// default value.
    /// </summary>
    public DeviceType DeviceType { get; init; } = DeviceType.Unknown;
    public string ProductQuickStartUrl { get; init; } = "";
    public string ProductUserGuideUrl { get; init; } = "";
    public ProductImages ProductImages { get; init; } = new();
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public PeerDevices? PeerDevices { get; init; }
    public bool IsConnectedDirectlyViaUsb { get; init; }
    public string ColorCode { get; init; } = "";
    public EarbudSide? PrimaryEarbudSide { get; init; }
    public HardwareModel HardwareModel { get; init; } = new();
    public string BluetoothAddress { get; init; } = "";
    /// <summary>
    /// ImmutableList compares by reference in record equality, so two records whose lists hold
    /// equal items are still unequal unless they share the same list instance.
    /// </summary>
    public ImmutableList<ConnectionDetails> ConnectionDetails { get; init; } = ImmutableList<ConnectionDetails>.Empty;
    public bool IsThirdPartyDevice { get; init; }
    public SupportData SupportData { get; init; } = new();
    public bool HasChargeCase { get; init; }
    public string RecoveryArchivePath { get; init; } = "";
    public bool WasActiveBeforeDetach { get; init; }
    public EarCushionType? EarCushionType { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
    public DeviceEncryption DeviceEncryption { get; init; } = DeviceEncryption.Unknown;
    public bool HasBeenRenamed { get; init; }
    public bool RemoveFromPrevConnected { get; init; }
}
