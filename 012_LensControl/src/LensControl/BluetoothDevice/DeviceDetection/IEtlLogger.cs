/*
 * Contract for a logger controlled only through parameterless Start and Stop.
 */
namespace LensControlService.BluetoothDeviceWatcher;

public interface IEtlLogger
{
    void Start();

    void Stop();
}
