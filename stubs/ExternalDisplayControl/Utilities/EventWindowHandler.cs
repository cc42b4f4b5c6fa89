// Stand-in for the monitor-control kit's EventWindowHandler: the kit's hidden window turns
// WM_DEVICECHANGE and WM_DISPLAYCHANGE into these events. Here DisplayControlsV2 raises them when a
// virtual monitor is attached or detached, or its display mode changes.
using IXVEVO.ExternalDisplayControl.Enumerations;

namespace IXVEVO.ExternalDisplayControl.Utilities
{
    public class EventWindowHandler
    {
        public delegate void DeviceChangeNotification(DeviceType deviceType, ConnectionStatus connectionStatus);

        public delegate void DisplayModeChangeNotification();

        public event DeviceChangeNotification? DeviceChanged;

        public event DisplayModeChangeNotification? DisplayModeChanged;

        internal void RaiseDeviceChanged(DeviceType deviceType, ConnectionStatus connectionStatus)
        {
            DeviceChanged?.Invoke(deviceType, connectionStatus);
        }

        internal void RaiseDisplayModeChanged()
        {
            DisplayModeChanged?.Invoke();
        }
    }
}
