/*
 * Defines event payloads that carry device data, peripheral changes, face-tracking counts and user
 * requests, each implementing IEvent and holding data only. Every string property defaults to an
 * empty string and every collection to an empty instance, so a freshly created event has no null
 * properties unless a caller assigns one.
 */
using System.Collections.Generic;
using System.Collections.Immutable;
using LensControlService.ValnenexDeviceApi;
using LensControlService.Utilities;

namespace LensControlService.Events;

/// <summary>
/// This information is from the Catalog
/// </summary>
public sealed class DeviceUpdatedFromProductCatalog : IEvent
{
    
    /// <summary>
    /// Being a sealed class rather than a record, this event compares by reference, not by property
    /// values like the records below.
    /// </summary>
    public string DeviceId { get; init; } = "";
    public string Pid { get; init; } = "";
    public string FirmwareVersion { get; init; } = "";
    public bool DidMatchFirmwareVersionToCloud { get; init; } = false;
    public DeviceData DeviceData { get; init; } = new();
}


public record AvailableSoftwareUpdateCheckRequested : IEvent
{
    public string Component { get; init; } = "";
}

public record DeviceAttached : IEvent
{
    public DeviceData Properties { get; init; } = new();
}

public record DeviceAttachedPeripheralsChanged : IEvent
{
    public string DeviceId { get; init; } = "";
    public string Mac { get; init; } = "";
    /// <summary>
    /// Record equality compares these List references, so two events with equal contents but
    /// different list instances are unequal.
    /// </summary>
    public List<DeviceAttachedPeripheral> NewDevices { get; init; } = new();
    public List<DeviceAttachedPeripheral> OldDevices { get; init; } = new();
}
 
public record DeviceDeleted : IEvent
{
    public string DeviceId { get; init; } = "";
}

public record DeviceDetached : IEvent
{
    public DeviceData Properties { get; init; } = new();
}
public record DeviceFaceTrackingUpdated : IEvent
{
    public string DeviceId { get; init; } = "";
    public string Mac { get; init; } = "";
    public long SourceId { get; init; }
    public long Count { get; init; }
    public long UpdateTime { get; init; }
}
public record DeviceListCleaned : IEvent
{
    /// <summary>
    /// Uses set rather than init, so the list can be replaced after construction.
    /// </summary>
    public IImmutableList<DeviceData> DevicesProperties { get; set; } = ImmutableList.Create<DeviceData>();
}

public record DeviceNameUpdateRequested : IEvent
{
    public string DeviceId { get; init; } = "";
    public string NewName { get; init; } = "";
}

public record DevicePolicyUpdateReceived : IEvent
{
    public string Policy { get; init; } = "";
}
public record DeviceRebootRequested : IEvent
{
    /// <summary>
    /// Both properties use set, so they stay writable after construction, unlike the init-only
    /// events above.
    /// </summary>
    public string DeviceId { get; set; } = "";
    public string Path { get; set; } = "";
}
