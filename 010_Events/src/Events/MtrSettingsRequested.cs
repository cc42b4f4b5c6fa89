namespace LensControlService.Events;

/// <summary>
/// The room system's settings are to be read.
/// </summary>
public record MtrSettingsRequested : IEvent;
