/*
 * Declares connection bookkeeping keyed by device id. Connect pairs an LcsDeviceDescriptor with
 * its system audio device and returns either a controller or an error string.
 */
using System;
using CallControl.Devices;
using CallControl.Utilities;

namespace CallControl.CallControlProvider;

public interface IDeviceConnectionManager
{
    Result<IDeviceCallController, string> Connect(LcsDeviceDescriptor lcsDeviceDesc, ISystemAudioDevice device);
    void Disconnect(string deviceId);
    Result<IDeviceCallController, string> GetController(string deviceId);
    bool IsConnected(string deviceId);

    event Action<IDeviceCallController> RegisterTeamsApiEvents;
}
