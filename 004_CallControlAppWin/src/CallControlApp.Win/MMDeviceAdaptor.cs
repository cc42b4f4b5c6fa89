using System.Runtime.InteropServices;

using CallControl.Softphones;

using Microsoft.Extensions.Logging;

using NAudio.CoreAudioApi;

namespace CallControl.CallControlApp.Win;

public class MMDeviceAdaptor : IMMDeviceAdaptor
{
    public event Action<bool>? MuteNotification;

    public MMDeviceAdaptor(MMDevice mmDevice, ILogger<MMDeviceAdaptor> logger)
    {
        this.mmDevice = mmDevice;
        this.logger = logger;
        // The handler is attached during construction, so Dispose must run to detach it from the
        // endpoint.
        SubscribeToVolumeNotifications();
    }

    public string ID => mmDevice.ID;
    public string DeviceFriendlyName => mmDevice.DeviceFriendlyName;

    public bool GetMute()
    {
        return mmDevice.AudioEndpointVolume.Mute;
    }

    public void SetMute(bool mute)
    {
        mmDevice.AudioEndpointVolume.Mute = mute;
    }

    public IEnumerable<IDeviceAudioSession> GetAudioSessions()
    {
        // Returns a snapshot list; sessions created or expired afterwards are not reflected until
        // the next call.
        List<IDeviceAudioSession> audioSessions = [];

        // There's a race-condition with RefreshSessions and getting the actual state of AudioSessionState, so refreshing ensures all sessions are valid and Expired ones are discarded.
        mmDevice.AudioSessionManager.RefreshSessions();

        var sessions = mmDevice.AudioSessionManager.Sessions;
        for (int i = 0; i < sessions.Count; i++)
        {
            var session = sessions[i];
            AudioDeviceSession deviceSession = new(session);
            audioSessions.Add(deviceSession);
        }

        return audioSessions;
    }

    // PKEY_DeviceInterface_ContainerId: {8c7ed206-3f8a-4827-b3ab-ae9e1faefc6c},2
    // Uses the cached device properties store rather than activating a new IPropertyStore, because
    // OpenPropertyStore hangs synchronously when the device transitions through its initial enumeration state.
    private static readonly PropertyKey ContainerIdPropertyKey =
        new PropertyKey(new Guid("8C7ED206-3F8A-4827-B3AB-AE9E1FAEFC6C"), 2);

    public Guid? GetContainerId()
    {
        try
        {
            // Try to get Container ID from the endpoint (USB parent device)
            if (mmDevice.Properties.Contains(ContainerIdPropertyKey))
            {
                object value = mmDevice.Properties[ContainerIdPropertyKey].Value;
                // A present value that is not a Guid returns null without logging a warning.
                if (value is Guid directGuid)
                {
                    return directGuid;
                }
            }

        }
        catch (Exception ex) when (
            ex is System.Runtime.InteropServices.COMException
            || ex is ArgumentException)
        {
            // Property not available or invalid type
            logger.LogWarning(ex, "Failed to read Container ID property for device {DeviceId}", mmDevice.ID);
        }

        return null;
    }

    public void SubscribeToVolumeNotifications()
    {
        mmDevice.AudioEndpointVolume.OnVolumeNotification += OnVolumeNotification;
    }

    /// <summary>
    /// Detaches the volume handler so MuteNotification stops firing.
    /// </summary>
    public void UnsubscribeFromVolumeNotifications()
    {
        mmDevice.AudioEndpointVolume.OnVolumeNotification -= OnVolumeNotification;
    }

    public void Dispose()
    {
        // Interlocked makes Dispose run once even when called repeatedly or from several threads,
        // so unsubscribe happens only once.
        if (Interlocked.Exchange(ref isDisposed, 1) == 1)
        {
            return;
        }

        UnsubscribeFromVolumeNotifications();

        GC.SuppressFinalize(this);
    }

    private void OnVolumeNotification(AudioVolumeNotificationData data)
    {
        // Raised from the endpoint volume callback, which may be on another thread than the
        // subscriber's.
        MuteNotification?.Invoke(data.Muted);
    }

    private readonly MMDevice mmDevice;
    private readonly ILogger<MMDeviceAdaptor> logger;

    private int isDisposed;
}
