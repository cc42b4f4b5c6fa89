/*
 * Builds an immutable record describing one device, taken either from another Device or from a
 * DeviceData snapshot. The DeviceData constructor rebuilds the connection details, earbud state
 * and peer devices as new objects. The copy constructor shares most reference-typed members with
 * its source and passes only FirmwareComponents through that type's own constructor. Unset string
 * members default to empty strings, and enum-like members default to Unknown or to their type's
 * default.
 */
using System.Collections.Immutable;
using LensControlService.Utilities;

namespace LensControlService.LensServiceApi.Messages;

public record Device
{
    public Device() { }

    /// <summary>
    /// Because this record declares a constructor taking its own type, `with` expressions on a
    /// Device clone through here. A change to this constructor therefore changes what every `with`
    /// copy carries over.
    /// </summary>
    public Device(Device other)
    {
        DeviceId = other.DeviceId;
        ParentId = other.ParentId;
        Pid = other.Pid;
        Vid = other.Vid;
        Path = other.Path;
        ProductName = other.ProductName;
        OriginalProductName = other.OriginalProductName;
        SystemName = other.SystemName;
        ManufacturerName = other.ManufacturerName;
        SerialNumber = other.SerialNumber;
        TattooSerialNumber = other.TattooSerialNumber;
        DisplaySerialNumber = other.DisplaySerialNumber;
        BuildCode = other.BuildCode;
        // FirmwareComponents goes through its own constructor rather than being assigned by
        // reference like the other members.
        FirmwareComponents = new FirmwareComponents(other.FirmwareComponents);
        FirmwareVersion = other.FirmwareVersion;
        Attached = other.Attached;
        DfuMode = other.DfuMode;
        LastAttachedUtc = other.LastAttachedUtc;
        State = other.State;
        // The same ImmutableList instance is shared with the source device.
        ConnectionDetails = other.ConnectionDetails;
        // Unlike the DeviceData constructor, this assigns the source's MultiComponentState,
        // SupportData and PeerDevices objects directly, so both devices refer to the same
        // instances.
        MultiComponentState = other.MultiComponentState;
        BluetoothAddress = other.BluetoothAddress;
        DeviceType = other.DeviceType;
        IsAbleToBePrimaryForCallControl = other.IsAbleToBePrimaryForCallControl;
        HardwareModel = other.HardwareModel;
        SupportData = other.SupportData;
        HasChargeCase = other.HasChargeCase;
        DeviceEncryption = other.DeviceEncryption;
        PeerDevices = other.PeerDevices;
        RemoveFromPrevConnected = other.RemoveFromPrevConnected;
    }

    /// <summary>
    /// Maps a DeviceData onto the API shape. Most members copy one-to-one, but ParentId and Path
    /// come from differently named fields, and nested objects are rebuilt as new instances.
    /// </summary>
    public Device(DeviceData deviceData)
    {
        DeviceId = deviceData.DeviceId;
        ParentId = deviceData.ParentDeviceId;
        Pid = deviceData.Pid;
        Vid = deviceData.Vid;
        // Path holds the primary connection's bus device id.
        Path = deviceData.PrimaryConnectionBusDeviceId;
        ProductName = deviceData.ProductName;
        OriginalProductName = deviceData.OriginalProductName;
        SystemName = deviceData.SystemName;
        ManufacturerName = deviceData.ManufacturerName;
        SerialNumber = deviceData.SerialNumber;
        TattooSerialNumber = deviceData.TattooSerialNumber;
        DisplaySerialNumber = deviceData.DisplaySerialNumber;
        BuildCode = deviceData.BuildCode;
        FirmwareComponents = new FirmwareComponents(deviceData.FirmwareComponents);
        FirmwareVersion = deviceData.FirmwareVersion;
        Attached = deviceData.Attached;
        DfuMode = deviceData.DfuMode;
        LastAttachedUtc = deviceData.LastAttachedUtc;
        State = deviceData.State;
        // Each entry keeps only Type and HandledBy. deviceData.ConnectionDetails must be non-null,
        // because Select is called on it directly.
        ConnectionDetails = deviceData.ConnectionDetails
            .Select(cd => new ConnectionDetails
                          {
                              Type = cd.Type,
                              HandledBy = cd.HandledBy
                          }
            )
            .ToArray()
            .ToImmutableList();
        // A null source state stays null, and only the two earbud values are copied into the new
        // object.
        MultiComponentState = deviceData.MultiComponentState != null
            ? new MultiComponentState
              {
                  LeftEarbud = deviceData.MultiComponentState.LeftEarbud,
                  RightEarbud = deviceData.MultiComponentState.RightEarbud
              }
            : null;
        BluetoothAddress = deviceData.BluetoothAddress;
        DeviceType = deviceData.DeviceType;
        IsAbleToBePrimaryForCallControl = deviceData.IsAbleToBePrimaryForCallControl;
        HardwareModel = deviceData.HardwareModel;
        SupportData = deviceData.SupportData;
        HasChargeCase = deviceData.HasChargeCase;
        DeviceEncryption = deviceData.DeviceEncryption;
        // Null stays null. Otherwise ChargeCase, Earbud and EarbudSide are copied into a new
        // PeerDevices.
        PeerDevices = deviceData.PeerDevices != null
            ? new PeerDevices
              {
                  ChargeCase = deviceData.PeerDevices.ChargeCase,
                  Earbud = deviceData.PeerDevices.Earbud,
                  EarbudSide = deviceData.PeerDevices.EarbudSide
              }
            : null;
        RemoveFromPrevConnected = deviceData.RemoveFromPrevConnected;
    }

    /// <summary>
    /// String members start as empty strings, so a Device built with only some initializers set has
    /// no null strings from these defaults.
    /// </summary>
    public string DeviceId { get; init; } = "";
    public string ParentId { get; init; } = "";
    public string Pid { get; init; } = "";
    public string Vid { get; init; } = "";
    public string Path { get; init; } = "";
    public string ProductName { get; init; } = "";
    public string OriginalProductName { get; init; } = "";
    public string SystemName { get; init; } = "";
    public string ManufacturerName { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public string TattooSerialNumber { get; init; } = "";
    public string DisplaySerialNumber { get; init; } = "";
    public string BuildCode { get; init; } = "";
    public FirmwareComponents FirmwareComponents { get; init; } = new();
    public string FirmwareVersion { get; init; } = "";
    public bool Attached { get; init; }
    public bool DfuMode { get; init; }
    public DateTime LastAttachedUtc { get; init; }
    /// <summary>
    /// With no initializer, State and HardwareModel take the default value of their types, whereas
    /// DeviceType and DeviceEncryption start at Unknown.
    /// </summary>
    public DeviceState State { get; init; }
    public ImmutableList<ConnectionDetails> ConnectionDetails { get; init; } = ImmutableList<ConnectionDetails>.Empty;
    public MultiComponentState? MultiComponentState { get; init; }
    public string BluetoothAddress { get; init; } = "";
    public DeviceType DeviceType { get; init; } = DeviceType.Unknown;
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public HardwareModel HardwareModel { get; init; }
    public SupportData SupportData { get; init; } = new();
    public bool HasChargeCase { get; init; }
    public DeviceEncryption DeviceEncryption { get; init; } = DeviceEncryption.Unknown;
    public PeerDevices? PeerDevices { get; init; }
    public bool RemoveFromPrevConnected { get; init; }
}
