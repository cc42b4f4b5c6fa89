using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using System.Runtime.InteropServices;

namespace CallControl.CallControlApp.Win;
/// <summary>
/// Bridges auto-updated MMDevice with a separate class of config manager for getting PnP property bag.
/// Ultimately (only) results in exposing container (e.g. USB port) ID to pair input/output on-the-fly.
/// </summary>
public interface IMMDeviceAdaptor : IDisposable
{
    event Action<bool>? MuteNotification;

    string ID { get; }

    string DeviceFriendlyName { get; }

    bool GetMute();

    void SetMute(bool mute);

    IEnumerable<CallControl.Softphones.IDeviceAudioSession> GetAudioSessions();

    /// <summary>
    /// Null means no container ID was resolved. Capture and render devices that report the same
    /// GUID can be paired.
    /// </summary>
    Guid? GetContainerId();
}

public interface IVolumeController : IDisposable
{
    void VolumeUp();
    void VolumeDown();
}

/// <summary>
/// The Windows implementation reports failures as null or an empty list rather than throwing, so
/// callers must check results.
/// </summary>
public interface ISystemDevicesConfigManager
{
    /// <summary>
    /// Locates a device node by instance ID and returns its devinst identifier.
    /// </summary>
    uint? LocateDevNode(string instanceId);

    /// <summary>
    /// Gets the container GUID for a device node identified by its devinst identifier.
    /// </summary>
    Guid? GetContainerId(uint devInst);

    /// <summary>
    /// Gets all device instance IDs present on the system.
    /// </summary>
    IReadOnlyList<string> GetDeviceInstanceIds();
}
