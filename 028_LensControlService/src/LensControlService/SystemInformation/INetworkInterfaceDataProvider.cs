/*
 * Declares a source of per-interface network records plus one private IPv4 address as a string.
 */
using System.Collections.Generic;
using LensControlService.CloudConnectivity.LensMessaging.DataModel;

namespace LensControlService.SystemInformation
{
    public interface INetworkInterfaceDataProvider
    {
        IEnumerable<NetworkInfoInterfaceData> GetNetworkInterfaceData();
        string GetPrivateIPv4Address();
    }
}
