/*
 * Carries one device's identity, connection, parent device, state and capabilities in the
 * service's device-library model. Strings default to empty and enums to their default value, so a
 * property that is never set reads as empty rather than null.
 */
using LensControlService.Utilities;

namespace LensControlService.DeviceLibraries;

/// <summary>
/// A device as the device library reports it when it attaches, changes or detaches.
/// </summary>
public sealed record DeviceNotificationData
{
    public string BusDeviceId { get; init; } = "";
    /// <summary>
    /// ParentBusDeviceId and the Parent properties below describe a second device beside this one,
    /// and each is empty or zero unless set.
    /// </summary>
    public string ParentBusDeviceId { get; init; } = "";
    public DeviceConnection Connection { get; init; }
    public DeviceConnection Enumerator { get; init; }
    public string Name { get; init; } = "";
    /// <summary>
    /// The vendor, product and headset product ids are numbers here, while BusDeviceData holds them
    /// as text.
    /// </summary>
    public int Vid { get; init; }
    public int Pid { get; init; }
    public int HeadsetPid { get; init; }
    public int ParentVid { get; init; }
    public int ParentPid { get; init; }
    public DeviceConnection ParentConnection { get; init; }
    public string ParentSerialNumber { get; init; } = "";
    public DeviceState State { get; init; }
    public string Library { get; init; } = "";
    public string Interface { get; init; } = "";
    public string HandledBy { get; init; } = "";
    public DeviceDfuProtocol DfuProtocol { get; init; }
    public string SerialNumber { get; init; } = "";
    public string Address { get; init; } = "";
    public DeviceType DeviceType { get; init; }
    public bool IsAbleToBePrimaryForCallControl { get; init; }
    public bool IsLanguageChangeForbidden { get; init; }
    public bool HasChargeCase { get; init; }
    public string RecoveryArchivePath { get; init; } = "";
    /// <summary>
    /// Null is allowed here and must be checked, unlike the string properties.
    /// </summary>
    public MultiComponentState? MultiComponentState { get; init; }
    /// <summary>
    /// Unknown by default, unlike the other enums, which fall back to their zero value.
    /// </summary>
    public DeviceEncryption DeviceEncryption { get; init; } = DeviceEncryption.Unknown;
}
