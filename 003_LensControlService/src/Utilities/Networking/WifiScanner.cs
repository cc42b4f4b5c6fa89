/*
 * Opens a WLAN client handle, takes the first wireless interface and starts a scan on it. It
 * returns true only when every step returns 0 and an interface exists, and the handle is closed
 * whenever it was opened.
 */
namespace LensControlService.Utilities.Networking
{
    using System;

    /// <summary>
    /// <see cref="IWifiScanner"/> that asks the machine's first wireless interface to scan, through <see cref="IWlanApi"/>.
    /// </summary>
    public sealed class WifiScanner : IWifiScanner
    {
        private readonly IWlanApi wlanApi;

        public WifiScanner(IWlanApi wlanApi)
        {
            this.wlanApi = wlanApi;
        }

        public bool ScanForAvailableWifi()
        {
            if (wlanApi.OpenHandle(out IntPtr handle) != 0)
            {
                return false;
            }

            try
            {
                // An empty Guid means the machine has no wireless interface.
                return wlanApi.EnumInterfaces(handle, out Guid interfaceGuid) == 0
                       && interfaceGuid != Guid.Empty
                       && wlanApi.Scan(handle, interfaceGuid) == 0;
            }
            finally
            {
                wlanApi.CloseHandle(handle);
            }
        }
    }
}
