using System;
using CallControl.CallControlProvider;

namespace CallControl.Calls
{
    /// <summary>
    /// SoftphoneDeviceActivator calls ReleaseDeviceForPlugin before changing a plugin's device, and
    /// calls RefreshCallAudioRouting only after a successful activation.
    /// </summary>
    public interface ICallManager : IDisposable
    {
        event Action<CallInfo>? CallControlEvent;

        event Action<bool>? InCallStateChanged;

        // deviceId identifies the source device.
        event Action<string /*deviceId*/, bool /*isMuted*/>? DeviceMuteStateChanged;

        // Refreshes the plugin's call audio routing after its active device changes.
        void RefreshCallAudioRouting(Guid pluginId);

        // Releases the audio routing of the plugin's current device.
        void ReleaseDeviceForPlugin(Guid pluginId);

        void HandleQuickDisconnectHoldResume(string deviceId, string action);
        void HandleKeepLinkUpSettingChanged(string deviceId, string value);
    }
}
