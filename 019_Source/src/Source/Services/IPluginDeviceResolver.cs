/*
 * Maps a plugin Guid to its device id or call controller, and a device id to its controller, with
 * controller lookups failing as Result errors.
 */
using System;
using CallControl.CallControlProvider;
using CallControl.Utilities;

namespace CallControl.Services;

public interface IPluginDeviceResolver
{
    Result<IDeviceCallController, string> GetControllerForPlugin(Guid pluginId);
    string GetDeviceIdForPlugin(Guid pluginId);
    Result<IDeviceCallController, string> GetControllerForDevice(string deviceId);
}
