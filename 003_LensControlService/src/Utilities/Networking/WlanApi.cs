/*
 * Declares the wlanapi.dll functions and wraps them so that every method returns the native result
 * code, 0 for success. The caller opens a handle, uses it for enumeration and scanning, then
 * closes it.
 */
namespace LensControlService.Utilities.Networking
{
    using System;
    using System.Runtime.InteropServices;
    using LensControlService.Utilities.Networking.Structs;

    /// <summary>
    /// <see cref="IWlanApi"/> over the Windows WLAN API (wlanapi.dll).
    /// </summary>
    public sealed class WlanApi : IWlanApi
    {
        private const int ClientVersion = 2;

        /// <summary>
        /// The negotiated version is discarded.
        /// </summary>
        public int OpenHandle(out IntPtr phClientHandle) => WlanOpenHandle(ClientVersion, IntPtr.Zero, out _, out phClientHandle);

        /// <summary>
        /// The first wireless interface of the machine.
        /// </summary>
        public int EnumInterfaces(IntPtr hClientHandle, out Guid interfaceGuid)
        {
            interfaceGuid = Guid.Empty;
            // The WLAN API allocates the list, and it must be freed with WlanFreeMemory; the
            // finally block does this on every path after a successful call.
            int result = WlanEnumInterfaces(hClientHandle, IntPtr.Zero, out IntPtr list);
            if (result != 0)
            {
                return result;
            }

            try
            {
                var interfaces = Marshal.PtrToStructure<WLAN_INTERFACE_INFO_LIST>(list);
                // With no interfaces, the method still returns 0 and leaves the Guid empty, so
                // callers must check the Guid.
                if (interfaces.dwNumberOfItems > 0)
                {
                    // Only the first entry of the list is read.
                    interfaceGuid = interfaces.interfaceInfo0.interfaceGuid;
                }

                return 0;
            }
            finally
            {
                WlanFreeMemory(list);
            }
        }

        /// <summary>
        /// No SSID or extra data is passed, so the scan is not narrowed to one network.
        /// </summary>
        public int Scan(IntPtr hClientHandle, Guid interfaceGuid) => WlanScan(hClientHandle, ref interfaceGuid, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);

        public int CloseHandle(IntPtr hClientHandle) => WlanCloseHandle(hClientHandle, IntPtr.Zero);

        [DllImport("wlanapi.dll")]
        private static extern int WlanOpenHandle(int dwClientVersion, IntPtr pReserved, out int pdwNegotiatedVersion, out IntPtr phClientHandle);

        [DllImport("wlanapi.dll")]
        private static extern int WlanEnumInterfaces(IntPtr hClientHandle, IntPtr pReserved, out IntPtr ppInterfaceList);

        [DllImport("wlanapi.dll")]
        private static extern int WlanScan(IntPtr hClientHandle, ref Guid pInterfaceGuid, IntPtr pDot11Ssid, IntPtr pIeData, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern int WlanCloseHandle(IntPtr hClientHandle, IntPtr pReserved);

        [DllImport("wlanapi.dll")]
        private static extern void WlanFreeMemory(IntPtr pMemory);
    }
}
