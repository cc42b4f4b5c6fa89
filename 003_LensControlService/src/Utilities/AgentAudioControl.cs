/*
 * Agent audio control state, ranging from Unknown through unsupported and disabled to off and on.
 */
namespace LensControlService.Utilities;

public enum AgentAudioControl
{
    Unknown,
    Not_Supported,
    Disabled,
    Off,
    On
}
