/*
 * Contract for a disposable listener that starts asynchronously, stops under a cancellation token,
 * and raises DeviceInitiatedPairing with a DetectedBluetoothDevice.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public interface IFilterDriverNotificationListener: IDisposable
{
    Task<bool> StartFilterDriverListener();
    void StopFilterDriverListener(CancellationToken cancellationToken);

    bool Started { get; }

    event Action<DetectedBluetoothDevice> DeviceInitiatedPairing;
}
