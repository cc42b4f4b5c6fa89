namespace LensControlService.Interfaces;

/// <summary>
/// What the earlier Mac application left behind that the service takes over.
/// </summary>
public interface IMacLegacyRepository
{
    /// <summary>The device id that the earlier Mac application kept, or empty.</summary>
    string LegacyDeviceId { get; }
}
