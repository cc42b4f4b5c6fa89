/*
 * Declares a request-based connection service whose connect, disconnect and reconnect events each
 * carry a device id. SoftphoneDeviceActivator handles all three and treats reconnect as connect.
 * Connections are requested through void methods, while controller lookups and connected-id
 * queries answer directly.
 */
using System;
using System.Collections.Generic;
using CallControl.CallControlProvider;
using CallControl.Devices;
using LensControlService.LensServiceApi.Messages;
using CallControl.Utilities;

namespace CallControl.Services
{
    public interface IDeviceConnectionService
    {
        event Action<string> DeviceConnected;
        event Action<string> DeviceDisconnected;
        event Action<string> DeviceReconnected;

        void RequestDeviceConnection(LcsDeviceDescriptor lcsDeviceDesc, ISystemAudioDevice device);
        void RequestDeviceDisconnection(string deviceId);
        void RequestDeviceReconnection(string deviceId);
        Result<IDeviceCallController, string> GetController(string deviceId);
        bool IsDeviceConnected(string deviceId);
        IReadOnlyList<string> GetConnectedDeviceIds();
    }
}
