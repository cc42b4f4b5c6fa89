/*
 * Declares a device repository fed by LensControlService messages: a whole DeviceList, or single
 * attach, detach and update messages. Any reports whether it holds devices.
 */
using LensControlService.LensServiceApi.Messages;

namespace CallControl.Devices
{
    public interface ILcsDeviceRepository
    {
        bool Any();
        void Reset();
        void SetDevices(DeviceList deviceList);
        void AddDevice(DeviceAttached deviceAttached);
        void RemoveDevice(DeviceDetached deviceDetached);
        void UpdateDevice(DeviceUpdated deviceUpdated);
    }
}
