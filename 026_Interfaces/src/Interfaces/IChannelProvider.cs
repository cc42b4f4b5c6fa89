namespace LensControlService.Interfaces;

/// <summary>
/// The release channel whose software this machine takes, or null for the general release.
/// </summary>
public interface IChannelProvider
{
    string? Channel { get; }
}
