/*
 * Wraps a native audio session so callers get its process ID and a state translated into the
 * softphone layer's own enum.
 */
using CallControl.Softphones;

using NAudio.CoreAudioApi;
using NAudio.CoreAudioApi.Interfaces;

namespace CallControl.CallControlApp.Win;

public class AudioDeviceSession : IDeviceAudioSession
{
    public AudioDeviceSession(AudioSessionControl audioSession)
    {
        this.audioSession = audioSession;
    }

    /// <summary>
    /// The native state is read again on every access, and the map has one entry for each of the
    /// three native states.
    /// </summary>
    public DeviceAudioSessionState State => statesMap[audioSession.State];
    public uint GetProcessID => audioSession.GetProcessID;

    private readonly AudioSessionControl audioSession;
    private readonly Dictionary<AudioSessionState, DeviceAudioSessionState> statesMap = new()
    {
        { AudioSessionState.AudioSessionStateInactive, DeviceAudioSessionState.Inactive },
        { AudioSessionState.AudioSessionStateExpired, DeviceAudioSessionState.Expired },
        { AudioSessionState.AudioSessionStateActive, DeviceAudioSessionState.Active },
    };
}
