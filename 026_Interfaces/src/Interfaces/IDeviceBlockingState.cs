using System;
using System.Collections.Concurrent;
using System.Threading.Tasks;

namespace LensControlService.Interfaces;

/// <summary>
/// Whether device operations such as firmware updates must wait: a call (on a device or in a softphone), a device
/// firmware update or a Lens Desktop update in progress.
/// </summary>
public interface IDeviceBlockingState
{
    /// <summary>
    /// Supplies the devices' call states (device id to in call); its argument asks for the devices to be queried
    /// instead of the last known states.
    /// </summary>
    event Func<bool, Task<ConcurrentDictionary<string, bool>>>? GetDeviceCallStatesAsync;

    /// <summary>Raised when nothing blocks device operations any more.</summary>
    event Action? OnBlockingStateUnblocked;

    /// <summary>Raised when the user goes into or out of a call.</summary>
    event Action<bool>? OnInCallStateChanged;

    bool IsDeviceDfuInProgress { get; }

    bool OnBattery { get; }

    Task RefreshCallState(bool queryDevices);

    Task SetDeviceDfuInProgress(bool inProgress);

    Task SetLensDesktopUpdateInProgress(bool inProgress);

    Task SetSoftphoneInCallStatus(string source, bool inCall);

    void SetSystemBatteryState(bool onBattery);

    Task<bool> IsInCallAsync();

    Task<bool> IsBlockedAsync();

    /// <summary>
    /// Why device operations must wait, or null when nothing blocks them; a call counts only with
    /// <paramref name="includeCallConnectedState"/>.
    /// </summary>
    Task<string?> GetBlockingReasonAsync(bool includeCallConnectedState);

    Task<ConcurrentDictionary<string, bool>> GetDevicesInCallAsync();
}
