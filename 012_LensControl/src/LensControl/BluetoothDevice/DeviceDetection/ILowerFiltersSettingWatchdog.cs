/*
 * Start/stop contract that LowerFiltersSettingWatchdog implements; Start reports success as a
 * bool.
 */
namespace LensControlService.BluetoothDeviceWatcher.DeviceDetection;

public interface ILowerFiltersSettingWatchdog
{
    bool Start();
    void Stop();
    bool Started { get; }
}
