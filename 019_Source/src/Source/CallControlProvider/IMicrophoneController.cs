using CallControl.Devices;
using System;

namespace CallControl.CallControlProvider
{
    // Manages microphone access for the call control connection
    public interface IMicrophoneController : IDisposable
    {
        // Connects to the device
        void Connect(ISystemAudioDevice device);

        // Disconnects from device
        void Disconnect();

        // Opens mic
        void Open();

        // Closes mic
        void Close();
    }
}
