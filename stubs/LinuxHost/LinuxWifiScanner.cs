// Stand-in for the Windows WLAN scan behind IWifiScanner, for running the service on Linux: this host has no
// Windows WLAN service (and no netsh to read a scan with), so no scan starts and devices report their own list.
using LensControlService.Utilities.Networking;

namespace LinuxHost;

public sealed class LinuxWifiScanner : IWifiScanner
{
    public bool ScanForAvailableWifi() => false;
}
