namespace LensControlService.Events;

/// <summary>
/// The computer went on or off battery power.
/// </summary>
public record SystemBatteryStateChanged : IEvent
{
    public bool OnBattery { get; init; }
}
