/*
 * Holds a device's connection details, copied from a device notification, as a record whose
 * properties are all marked for JSON serialization. Property initializers run before the
 * constructor body, so the values copied from the notification replace the empty and "Unknown"
 * defaults.
 */
namespace LensControlService.Devices.Device;

using System.Text.Json.Serialization;
using LensControlService.Utilities;
using DeviceLibraries;

internal record Connection
{
    public Connection(DeviceNotificationData data)
    {
        this.Type = data.Connection;
        this.Pid = data.Pid;
        this.BusDeviceId = data.BusDeviceId;
        this.Address = data.Address;
        this.Library = data.Library;
        this.Interface = data.Interface;
        this.HandledBy = data.HandledBy;
    }

    [JsonInclude]
    public DeviceConnection Type { get; init; }

    [JsonInclude]
    public int Pid { get; init; }

    [JsonInclude]
    public string BusDeviceId { get; init; } = "";

    [JsonInclude]
    public string Address { get; init; } = "";

    [JsonInclude] 
    public string Library { get; init; } = "";

    [JsonInclude]
    public string Interface { get; init; } = "";

    [JsonInclude] 
    public string HandledBy { get; init; } = "Unknown";
}
