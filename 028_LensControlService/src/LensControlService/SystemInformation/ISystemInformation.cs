/*
 * Declares per-field getters for display version, RAM, MAC address, OS build, touch points and
 * battery state, alongside the same network queries as the interface provider.
 */
using System.Collections.Generic;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;
using LensControlService.Events;

namespace LensControlService.SystemInformation
{
    public interface ISystemInformation
    {
        string GetDisplayVersion();

        string GetInstalledRam();

        string GetMacAddress();

        string GetOSBuild();

        /// <summary>
        /// Returns one aggregate SystemInformationData object instead of a single field.
        /// </summary>
        SystemInformationData GetSystemInformation();

        int GetTouchPoints();

        string GetUsableRam();

        IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData();

        string GetPrivateIPv4Address();

        bool GetOnBattery();
    }
}
