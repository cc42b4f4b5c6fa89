/*
 * Turns Windows Core Audio endpoint notifications, received through NAudio's MMDeviceEnumerator,
 * into DeviceAttached and DeviceDetached events for capture devices. The constructor registers for
 * notifications, and Dispose unregisters them once. Each state-change callback is handed to a
 * thread-pool task. That task looks up the device, keeps capture endpoints only, and maps Active
 * to an attach and Unplugged, Disabled or NotPresent to a detach. Both attach events and
 * GetCaptureDeviceList wrap each MMDevice in an MMDeviceAdaptor inside a WinSystemAudioDevice. The
 * add, remove, default-change and property callbacks only log or do nothing.
 */
using Microsoft.Extensions.Logging;
using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;
using CallControl.Devices;
using System.Runtime.InteropServices;

namespace CallControl.CallControlApp.Win;

/// <summary>
/// Watches for audio capture devices being attached or detached and raises the events on a separate thread.
/// </summary>
/// <seealso href="https://github.com/NAudio/NAudio/issues/252"/>
public class WinSystemAudioDeviceWatcher : CallControl.Devices.ISystemAudioDeviceWatcher, IMMNotificationClient, IDisposable
{
    readonly ILogger<WinSystemAudioDeviceWatcher> logger;

    readonly ILoggerFactory loggerFactory;

    /// <summary>
    /// Shared by snapshot enumeration, the background device lookup and notification registration,
    /// and released in Dispose.
    /// </summary>
    readonly MMDeviceEnumerator devEnumerator = new MMDeviceEnumerator();
    
    /// <summary>
    /// 0 while live and 1 after Dispose; it is an int so Interlocked.Exchange can flip it
    /// atomically.
    /// </summary>
    int disposed = 0;

    /// <summary>
    /// Raised from a thread-pool task, not the caller's thread, so subscribers must do their own
    /// synchronization.
    /// </summary>
    public event Action<ISystemAudioDevice> DeviceAttached;
    /// <summary>
    /// Carries only the endpoint ID string, not a wrapped device.
    /// </summary>
    public event Action<string> DeviceDetached;

    public WinSystemAudioDeviceWatcher(ILoggerFactory loggerFactory)
    {
        this.loggerFactory = loggerFactory;
        logger = loggerFactory.CreateLogger<WinSystemAudioDeviceWatcher>();
        
        // The logger is assigned first because callbacks can start as soon as registration
        // succeeds.
        devEnumerator.RegisterEndpointNotificationCallback(this);

        logger.LogInformation("WinSystemAudioDeviceWatcher created successfully.");
    }

    public void Dispose()
    {
        // Exchange returns the previous value, so the second and any later or concurrent calls see
        // 1 and return, and the cleanup below runs at most once.
        if (Interlocked.Exchange(ref disposed, 1) == 1)
        {
            return;
        }

        devEnumerator.UnregisterEndpointNotificationCallback(this);
        devEnumerator.Dispose();        
    }

    /// <summary>
    /// One-time snapshot, not a live collection, but also abstracts NAudio, which doesn't have a common
    /// base class handling both input (mic) and output (speaker) devices.
    /// </summary>
    /// <returns></returns>
    public ICollection<ISystemAudioDevice> GetCaptureDeviceList()
    {
        List<ISystemAudioDevice> devices = [];

        // If enumeration throws part way, the devices gathered so far are returned, possibly none,
        // and the error is only logged.
        try {
            foreach (MMDevice device in devEnumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            {
                var mmDeviceAdaptor = new MMDeviceAdaptor(device, loggerFactory.CreateLogger<MMDeviceAdaptor>());

                devices.Add(new WinSystemAudioDevice(mmDeviceAdaptor, loggerFactory.CreateLogger<WinSystemAudioDevice>()));                
            }
        } catch (Exception ex)
        {
            logger.LogError(ex, "GetCaptureDeviceList() exception occurred.");
        }        

        return devices;
    }

    public void OnDeviceStateChanged([MarshalAs(UnmanagedType.LPWStr)] string deviceId, [MarshalAs(UnmanagedType.I4)] DeviceState newState)
    {
        // Offload device event handling from the COM notification callback thread.
        Task.Run(() => 
        { 
            ProcessDeviceStateChanged(deviceId, newState);
        });
    }

    private void ProcessDeviceStateChanged(string deviceId, DeviceState newState)
    {
        try
        {
            // An unknown or vanished ID makes this throw; the catch below logs it and no event is
            // raised.
            var device = devEnumerator.GetDevice(deviceId);
            if (device.DataFlow == DataFlow.Capture)
            {
                if (newState == DeviceState.Active)
                {
                    logger.LogInformation("WinSystemAudioDeviceWatcher:OnDeviceStateChanged - Device {DeviceId} is active. Invoking DeviceAttached.", deviceId);

                    OnSystemDeviceAttached(device);
                }
                else if (newState == DeviceState.Unplugged || newState == DeviceState.Disabled || newState == DeviceState.NotPresent)
                {
                    logger.LogInformation("WinSystemAudioDeviceWatcher:OnDeviceStateChanged - Device {DeviceId} is {DeviceState}. Invoking DeviceDetached.", deviceId, newState);

                    OnSystemDeviceDetached(deviceId);
                }
                else
                {
                    logger.LogInformation("WinSystemAudioDeviceWatcher:OnDeviceStateChanged - Ignoring device {DeviceId} with DataFlow {DataFlow} and State {DeviceState}", deviceId, device.DataFlow, newState);
                }
            }
            else
            {
                // Non-capture endpoints are logged at Debug level only, so output-device changes
                // stay out of normal logs.
                logger.LogDebug("WinSystemAudioDeviceWatcher:OnDeviceStateChanged - Ignoring device {DeviceId} with DataFlow {DataFlow} and State {DeviceState}", deviceId, device.DataFlow, newState);
            }
        }
        catch (Exception ex)
        {
            logger.LogError(ex, "Error getting device {DeviceId} in OnDeviceStateChanged", deviceId);
        }
    }

    /// <summary>
    /// No event is raised here; attach and detach come only from OnDeviceStateChanged.
    /// </summary>
    public void OnDeviceAdded([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId)
    {        
        logger.LogInformation("WinSystemAudioDeviceWatcher:OnDeviceAdded - deviceId: {DeviceId}", pwstrDeviceId);
    }

    public void OnDeviceRemoved([MarshalAs(UnmanagedType.LPWStr)] string deviceId)
    {
        logger.LogInformation("WinSystemAudioDeviceWatcher:OnDeviceRemoved - deviceId: {@deviceId}", deviceId);
    }

    public void OnDefaultDeviceChanged(DataFlow flow, Role role, [MarshalAs(UnmanagedType.LPWStr)] string defaultDeviceId)
    {        
        logger.LogInformation("WinSystemAudioDeviceWatcher:OnDefaultDeviceChanged - no op. deviceId: {@defaultDeviceId} DataFlow: {@flow}", defaultDeviceId, flow);
    }

    public void OnPropertyValueChanged([MarshalAs(UnmanagedType.LPWStr)] string pwstrDeviceId, PropertyKey key)
    {
        // no op
    }

    private void OnSystemDeviceAttached(MMDevice systemDevice)
    {
        var mmDeviceAdaptor = new MMDeviceAdaptor(systemDevice, loggerFactory.CreateLogger<MMDeviceAdaptor>());

        var audioDevice = new WinSystemAudioDevice(mmDeviceAdaptor, loggerFactory.CreateLogger<WinSystemAudioDevice>());
        
        // With no subscribers, the wrappers built above are simply dropped.
        DeviceAttached?.Invoke(audioDevice);
    }

    private void OnSystemDeviceDetached(string systemDeviceId)
    {
        DeviceDetached?.Invoke(systemDeviceId);
    }
}
