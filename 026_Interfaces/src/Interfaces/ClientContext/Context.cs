namespace LensControlService.Interfaces.ClientContext;

/// <summary>
/// The product that the service runs for, read from its flavor settings or, in a room, from the registry.
/// </summary>
public enum Context
{
    LensWebApp,
    LensDesktopWindows,
    LensDesktopMac,
    RoomPcMtr,
    RoomPcZoom,
    StandaloneDFUWindows,
}
