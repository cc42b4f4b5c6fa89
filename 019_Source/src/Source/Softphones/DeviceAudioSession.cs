namespace CallControl.Softphones;

// Audio Session state enum
public enum DeviceAudioSessionState
{
    /// <summary>
    /// Active is zero, so an unset state reads as Active rather than Inactive.
    /// </summary>
    Active = 0,
    Inactive = 1,
    Expired = 2
}

//see https://learn.microsoft.com/en-us/windows/win32/api/audioclient/nn-audioclient-iaudiosessioncontrol
public interface IDeviceAudioSession
{
    DeviceAudioSessionState State { get; }

    // PID of the process that owns this session.
    uint GetProcessID { get; }
}
