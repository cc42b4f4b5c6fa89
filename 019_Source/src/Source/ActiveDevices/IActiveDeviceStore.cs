/*
 * Declares per-plugin storage of the selected audio device and its activated flag, keyed by plugin
 * Guid. SoftphoneDeviceActivator makes its calls to it while holding deviceActivationLock.
 */
using System;
using System.Collections.Generic;

namespace CallControl.ActiveDevices
{
    public interface IActiveDeviceStore
    {
        /// <summary>
        /// SoftphoneDeviceActivator treats a null result as meaning the plugin has no selected
        /// device.
        /// </summary>
        ActiveAudioDeviceInfo GetActiveDevice(Guid pluginGuid);
        bool HasActiveDevice(Guid pluginGuid);
        void SetActiveDevice(Guid pluginGuid, ActiveAudioDeviceInfo deviceInfo);
        bool SetActivated(Guid pluginGuid, bool activated);
        bool Remove(Guid pluginGuid);
        IReadOnlyList<(Guid PluginGuid, ActiveAudioDeviceInfo Device)> GetAllActiveDevices();
        IReadOnlyList<Guid> GetPluginsWithInactiveDevices();
        IReadOnlyList<Guid> GetPluginsWithActivatedDevices();
        void Clear();
        IReadOnlyList<Guid> GetPluginsWithDeviceId(string deviceId);
    }
}
