/*
 * IoT connection state: connected, disconnected or still trying. Connected is the zero default.
 */
namespace LensControlService.Utilities;

public enum IotConnectionState
{
    Connected,
    Disconnected,
    Trying
}
