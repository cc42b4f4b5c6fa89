/*
 * Holds one field per kind of service message: nullable slots for single values, string-keyed
 * dictionaries and lists for per-key values, and a Lock object that callers can share.
 */
namespace LensControlService.LensServiceApi.SocketServer;

using LensControlService.LensServiceApi.Messages;
using Dfu = LensControlService.LensServiceApi.Messages.Dfu;
using System.Collections.Concurrent;
using System.Collections.Generic;

internal sealed class ResponseCache
{
    /// <summary>
    /// The class never takes this lock itself, and the Dictionary and List fields are not
    /// thread-safe, so any coordination rests on the code using this object.
    /// </summary>
    internal Lock Lock { get; } = new Lock();
    internal SystemInformation? systemInformation;
    internal NetworkInformation? networkInformation;
    /// <summary>
    /// Starts as an empty string rather than null, unlike the nullable message slots.
    /// </summary>
    internal string SoftwareVersion { get; set; } = string.Empty;
    internal DeviceLibraryVersion? deviceLibraryVersion;
    internal DeviceList? deviceList;
    internal MtrOnboardingStatus? mtrOnboardingStatus;
    internal DfuAutomaticUpdateSettings? dfuAutomaticUpdate;
    internal MtrSetting? mtrSetting;
    internal MtrSettingsList? mtrSettingsList;
    internal DeviceSettings? deviceSettingsList;
    internal DeviceSetting? deviceSetting;
    internal AvailableDeviceFirmware? firmwareListForDevice;
    internal DeviceAttached? deviceAttached;
    internal DeviceUpdated? deviceUpdated;
    internal DeviceDetached? deviceDetached;
    /// <summary>
    /// These collections start empty, never null, so readers need no null check before lookup.
    /// </summary>
    internal Dictionary<string, DeviceSettingsMetadata> deviceSettingsMetadata = [];
    internal Dictionary<string, DfuExecutionStatus> dfuExecutionStatuses = [];
    internal Dictionary<string, DeviceDFUStatus> dfuAvailability = [];
    internal SoftphonesList softphonesList = new SoftphonesList();
    internal List<SoftphoneStatus> softphoneStatuses = [];
    internal AvailableSoftwareUpdate? availableSoftwareUpdate;
    internal Dfu.SilentUpdateMode? silentUpdateMode;
}
