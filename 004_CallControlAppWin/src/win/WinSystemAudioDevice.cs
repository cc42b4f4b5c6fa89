/*
 * Presents one Windows audio endpoint to the softphone layer, forwarding identity, session and
 * mute queries to an IMMDeviceAdaptor and volume steps to an IVolumeController. Every public
 * member takes devLock and checks isDisposed first; after disposal it logs a warning and returns
 * an empty, null or false result without touching the adaptor. SetActivated subscribes to the
 * adaptor's mute notifications, and SetDeactivated or Dispose removes that subscription, with
 * isActivated recording which applies. Dispose releases the adaptor and the volume controller.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CallControl.Devices;
using CallControl.Softphones;
using Microsoft.Extensions.Logging;

namespace CallControl.CallControlApp.Win;
public class WinSystemAudioDevice : ISystemAudioDevice, IDisposable
{
    /// <summary>
    /// Guards isDisposed, isActivated and every call into the adaptor and volume controller; C#
    /// locks are re-entrant, so members already holding it can still call GetSystemAudioDeviceId
    /// for their log messages.
    /// </summary>
    private readonly object devLock = new object();
    private readonly IMMDeviceAdaptor mmDeviceAdaptor;

    private bool isDisposed = false;
    private bool isActivated = false;
    private readonly ILogger<WinSystemAudioDevice> logger;

    private readonly IVolumeController volumeController;
    
    /// <summary>
    /// The default volume controller is bound to this adaptor's friendly name, so volume steps take
    /// effect only while this endpoint is the system's default render device.
    /// </summary>
    public WinSystemAudioDevice(IMMDeviceAdaptor mmDeviceAdaptor, ILogger<WinSystemAudioDevice> logger):this(mmDeviceAdaptor, new VolumeController(mmDeviceAdaptor.DeviceFriendlyName, logger), logger)
    {
    }

    /// <summary>
    /// A controller passed in here is disposed by Dispose along with the adaptor, so this instance
    /// takes ownership of it.
    /// </summary>
    public WinSystemAudioDevice(IMMDeviceAdaptor mmDeviceAdaptor, IVolumeController volumeController, ILogger<WinSystemAudioDevice> logger)
    {
        this.logger = logger;
        this.mmDeviceAdaptor = mmDeviceAdaptor;
        this.volumeController = volumeController;
    }

    public IEnumerable<IDeviceAudioSession> Sessions
    {
        get
        {
            lock (devLock)
            {
                // After disposal an empty sequence is returned instead of querying the released
                // adaptor.
                if (this.isDisposed)
                {
                    this.logger.LogWarning("Attempted to access Sessions on disposed device");
                    return Enumerable.Empty<IDeviceAudioSession>();
                }
                return this.mmDeviceAdaptor.GetAudioSessions();
            }
        }
    }

    /// <summary>
    /// The endpoint ID of this system audio device.
    /// </summary>
    public string GetSystemAudioDeviceId()
    {
        lock (devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to get ID on disposed device");
                return string.Empty;
            }
            return this.mmDeviceAdaptor.ID;
        }
    }

    public string GetDeviceInterfaceFriendlyName()
    {
        lock (devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to get device interface friendly name on disposed device");
                return string.Empty;
            }
            return this.mmDeviceAdaptor.DeviceFriendlyName;
        }
    }

    /// <summary>
    /// The Windows DEVPKEY_Device_ContainerId of this device.
    /// </summary>
    public Guid? GetContainerId()
    {
        lock (devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to get Container ID on disposed device");
                return null;
            }
            return this.mmDeviceAdaptor.GetContainerId();
        }
    }

    public bool SetMuted(bool isMuted)
    {
        // The try sits outside the lock so an exception from GetMute or SetMute is logged and
        // turned into false rather than propagating to the caller.
        try
        {
            lock (devLock)
            {
                if (this.isDisposed)
                {
                    this.logger.LogWarning("Attempted to set mute on disposed device");
                    return false;
                }
                /// Skip setting mute if it's already in the same state to prevent flooding app with mute notifications 
                if (this.mmDeviceAdaptor.GetMute() == isMuted)
                {
                    this.logger.LogInformation("Ignored: WinSystemAudioDevice.SetMuted({isMuted}) {DeviceId}", isMuted, this.GetSystemAudioDeviceId());
                    return false;
                }
                /// Set mute state of device
                this.mmDeviceAdaptor.SetMute(isMuted);
                /// Log to app
                this.logger.LogInformation("SET: WinSystemAudioDevice.SetMuted({isMuted}) {DeviceId}", isMuted, this.GetSystemAudioDeviceId());
                // True means the mute state actually changed; false covers disposal, an unchanged
                // state and a failure alike.
                return true;
            }
        }
        catch (Exception ex)
        {
            this.logger.LogError(ex, "SetMuted() exception.");
        }
        return false;
    }

    public void VolumeUp()
    {
        lock (devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to increase volume on disposed device");
                return;
            }
            this.volumeController.VolumeUp();
        }
    }

    public void VolumeDown()
    {
        lock(devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to decrease volume on disposed device");
                return;
            }
            this.volumeController.VolumeDown();
        }
    }

    // Called on notification mute state change
    private void OnMuteNotification( bool isMuted)
    {
        // Only logs the change; no mute state is cached here, so SetMuted always reads the current
        // state from the adaptor.
        this.logger.LogDebug("WinSystemAudioDevice.OnMuteNotification(): isMuted={IsMuted}, systemDeviceId={DeviceId}", isMuted, this.GetSystemAudioDeviceId());
    }

    public void SetActivated()
    {
        lock (devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to activate disposed device");
                return;
            }
            if (!this.isActivated)
            {
                // Removing before adding keeps the handler from being attached twice, should the
                // adaptor already hold it.
                this.mmDeviceAdaptor.MuteNotification -= OnMuteNotification;
                this.mmDeviceAdaptor.MuteNotification += OnMuteNotification;
                this.logger.LogInformation("SetActivated(): Device {DeviceFriendlyName} ACTIVATED, systemDeviceId={DeviceId}", this.mmDeviceAdaptor.DeviceFriendlyName, this.GetSystemAudioDeviceId());
                this.isActivated = true;
            }
            else
            {
                // A second activation is logged as an error and changes nothing.
                this.logger.LogError("SetActivated(): Device {DeviceFriendlyName} already activated. systemDeviceId={DeviceId}", this.mmDeviceAdaptor.DeviceFriendlyName, this.GetSystemAudioDeviceId());
            }
        }
    }

    public void SetDeactivated()
    {
        lock (devLock)
        {
            if (this.isDisposed)
            {
                this.logger.LogWarning("Attempted to deactivate disposed device");
                return;
            }
            // Only an activated device holds the subscription, so the removal is skipped
            // otherwise.
            if (this.isActivated)
            {
                this.mmDeviceAdaptor.MuteNotification -= OnMuteNotification;
                this.logger.LogInformation("SetDeactivated(): Device {DeviceFriendlyName} deactivated, systemDeviceId={DeviceId}", this.mmDeviceAdaptor.DeviceFriendlyName, this.GetSystemAudioDeviceId());
                this.isActivated = false;
            }
            else
            {
                this.logger.LogError("SetDeactivated(): Device {DeviceFriendlyName} already deactivated, systemDeviceId={DeviceId}", this.mmDeviceAdaptor.DeviceFriendlyName, this.GetSystemAudioDeviceId());
            }
        }
    }

    public void Dispose()
    {
        lock (devLock)
        {
            if (this.isDisposed)
                return;
            // The flag is set first, so every later call, including a repeated Dispose, returns
            // early.
            this.isDisposed = true;
            if (this.isActivated)
            {
                this.mmDeviceAdaptor.MuteNotification -= OnMuteNotification;
                this.isActivated = false;
            }
            // Releases the adaptor and the volume controller, including one supplied through the
            // second constructor.
            this.mmDeviceAdaptor.Dispose();
            this.volumeController.Dispose();
            GC.SuppressFinalize(this);
        }
    }
}
