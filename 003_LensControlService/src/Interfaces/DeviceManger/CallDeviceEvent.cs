/*
 * Lists call events a device can raise, from docking changes to button presses.
 */
namespace LensControlService.Utilities;

public enum CallDeviceEvent
{
    Unknown,
    Docked,
    Undocked,
    TalkButtonPress,
    NoDevice,
    BaseButtonPress,
    IdleTalkButtonPress
}
