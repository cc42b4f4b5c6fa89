namespace CallControl.Plugin.Zoom;

/// <summary>
/// The audio commands sent to the Zoom client and the audio events it reports; 0 is no command.
/// </summary>
public enum ZoomAudioCmdData
{
    ZoomAudio_HOOK_OFF = 1,
    ZoomAudio_HOOK_ON,
    ZoomAudio_MUTE,
    ZoomAudio_UNMUTE,
    ZoomAudio_RING_ON,
    ZoomAudio_HOLD,
    ZoomAudio_UNHOLD,
    ZoomAudio_HOOK_ON_FAILED,
    ZoomAudio_GETDEVNAME,
    ZoomAudio_SelectDevice
}
