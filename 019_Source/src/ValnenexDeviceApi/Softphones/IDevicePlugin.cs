/*
 * Contract for one softphone integration: it raises events for mute, call and device changes, and
 * accepts requests to mute, answer, end, hold, flash, reject or resume calls. Each plugin carries
 * a Guid, a numeric PluginId, a name and a version. Initialize and SetActiveDevice report success
 * as a bool. Three enums follow for plugin identity, process type and connection type.
 */
using System.Threading.Channels;

namespace CallControl.Softphones;

public interface ISoftphonePlugin : IDisposable
{
    event Action<Guid> Muted;
    event Action<Guid> Unmuted;
    event Action<Guid, Guid> IncomingCallRinging;
    event Action<Guid, Guid> OutgoingCallStarted;
    event Action<Guid, Guid> CallAccepted;
    event Action<Guid, Guid> CallAcceptedOrDeclined;
    event Action<Guid, Guid> CallHeld;
    event Action<Guid, Guid> CallResumed;
    event Action<Guid, Guid> CallEnded;
    event Action<Guid, Guid> EndCallConfirmationShowed;
    event Action<Guid> AllCallsEnded;
    event Action<SoftphoneSelectedDevice> DeviceSelected;
    event Action<Guid, bool, bool> StatusChanged;
    event Action<Guid, string> DeviceReset;

    event Action<Guid> ActiveDeviceRequested;

    Guid PluginGuid { get; }
    PluginId PluginId { get; }
    string PluginName { get; }
    string PluginVersion { get; }

    bool Initialize();

    bool SetActiveDevice(SoftphoneActiveDeviceInfo dev);

    void ResetActiveDevice();

    void SendSetMuteRequest(bool isMute);
    void SendAnswerCallRequest(Guid callId);
    void SendEndCallRequest(Guid callId);
    void SendHoldCallRequest(Guid callId);
    void SendFlashRequest(Guid callId);
    void SendRejectCallRequest(Guid callId);
    void SendResumeCallRequest(Guid callId);
}

/// <summary>
/// Values are set explicitly and are not sequential, so any code that stores or casts these as
/// integers depends on these exact numbers.
/// </summary>
public enum PluginId
{
    AVAYA_ONE_X_AGENT = 1100,
    JABBER = 3100,
    ZOOM = 4300,
    TEAMS = 4400,
    AVAYA_WORKPLACE = 4500,
    WEBEX = 4600,
}

public enum SoftphoneProcessType
{
    /// <summary>
    /// Unknown is 0, so it is the default value, and the other members number upward from it, so
    /// inserting a member shifts all later values.
    /// </summary>
    Unknown = 0,
    Zoom,
    Teams,
    Webex,
    Jabber,
    AvayaOneXAgent,
    AvayaWorkplace,
}

public enum SupportedDeviceConnectionType
{
    USB = 0,
    Bluetooth = 1,
    /// <summary>
    /// All is its own value rather than a combination of USB and Bluetooth, since USB is 0 and
    /// cannot be combined as a flag.
    /// </summary>
    All = 2
}
