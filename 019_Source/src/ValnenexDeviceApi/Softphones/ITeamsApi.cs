/*
 * Commands and events for Teams, with the device named by a string.
 */
namespace CallControl.Softphones;

public enum TeamsCommand
{
    HookOff,
    HookOn,
    Flash,
    Reject
}

public enum TeamsEvent
{
    HookOff,
    HookOn,
    RingOn,
    RingOff,
    HoldOn,
    HoldOff,
    MuteOn,
    MuteOff,
    /// <summary>
    /// Unknown comes last, so the default value of TeamsEvent is HookOff, not Unknown.
    /// </summary>
    Unknown
}

public interface ITeamsApi
{
    event Action<string, TeamsEvent> teamsEvent;
    void SendCommand(string deviceId, TeamsCommand command);
}
